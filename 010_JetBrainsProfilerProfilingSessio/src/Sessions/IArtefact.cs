/*
 * Describes a saved profiling result: its timestamps, an observable annotation, its source session
 * and process, its file path, and operations to delete or open it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface IArtefact
  {
    DateTime CreationTimeUtc { get; }
    DateTime ModificationTimeUtc { get; }
    /// <summary>
    /// Observable, so listeners can follow annotation changes; the value may be null.
    /// </summary>
    IProperty<string?> Annotation { get; }
    SessionData ParentSession { get; }
    string ProcessName { get; }
    string? CommandLine { get; }
    FileSystemPath Path { get; }

    /// <summary>
    /// Reports through its result whether deletion succeeded.
    /// </summary>
    bool TryDelete();
    void OpenSnapshotInViewer([NotNull] OpenSnapshotUtil openSnapshotUtil, string reason);
  }
}
