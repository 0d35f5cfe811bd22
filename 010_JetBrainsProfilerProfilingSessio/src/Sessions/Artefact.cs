/*
 * Represents one snapshot of a session: the path of its index file, the process and command line
 * it came from, and an annotation that can change while it lives. The creation and modification
 * times are read from the file system on each access, so they follow the file on disk. Deleting
 * and opening both pass the stored path to the snapshot utilities.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// A snapshot kept in a session folder, named by its index file.
  /// </summary>
  public class Artefact : IArtefact
  {
    public Artefact([NotNull] SessionData parentSession, [NotNull] FileSystemPath path, string processName,
      string? commandLine, string? annotation)
    {
      ParentSession = parentSession;
      Path = path;
      ProcessName = processName;
      CommandLine = commandLine;
      // The annotation is created with an eternal lifetime, so it stays valid as long as the
      // artefact does. SessionData overwrites it whenever the index is reread.
      Annotation = new Property<string?>(Lifetime.Eternal, "Artefact.Annotation", annotation);
    }

    public DateTime CreationTimeUtc => File.GetCreationTimeUtc(Path.FullPath);
    public DateTime ModificationTimeUtc => File.GetLastWriteTimeUtc(Path.FullPath);
    public IProperty<string?> Annotation { get; }
    public SessionData ParentSession { get; }
    public string ProcessName { get; }
    public string? CommandLine { get; }
    public FileSystemPath Path { get; }

    public bool TryDelete()
    {
      try
      {
        // Any exception during the delete becomes false, so callers learn of a failure only
        // through the return value.
        SnapshotUtil.Delete(NullProgressIndicator.Create(), Path);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public void OpenSnapshotInViewer(OpenSnapshotUtil openSnapshotUtil, string reason)
    {
      openSnapshotUtil.OpenInViewer(Path, reason);
    }
  }
}
