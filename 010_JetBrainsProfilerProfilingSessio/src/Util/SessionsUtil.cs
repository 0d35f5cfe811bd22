/*
 * Creates uniquely named session folders and moves a snapshot into a storage folder. The folder
 * name is built from the local time, and the moved snapshot's name from the UTC time.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class SessionsUtil
  {
    public static FileSystemPath CreateSessionDirectory(FileSystemPath storage)
    {
      FileSystemPath sessionFolder;
      var index = 0;
      // The base name has the form dt_yyMMdd_HHmmss, using local time to the second.
      var folder = "dt_" + DateTime.Now.ToString("yyMMdd_HHmmss");
      do
      {
        // The first try has no suffix; later tries append " (1)", " (2)" and so on until a name
        // not already taken as a directory is found.
        var suffix = index > 0 ? string.Format(" ({0})", index) : "";
        sessionFolder = storage.Combine(folder + suffix);
        index++;
      } while (sessionFolder.ExistsDirectory);
      sessionFolder.CreateDirectory();
      return sessionFolder;
    }

    private const string ArtefactNameTemplate = "dtsn_{0:yyyy-MM-dd_HHmmss}_";

    public static FileSystemPath MoveSnapshotToStore(FileSystemPath indexFile, FileSystemPath artefactsStore, out bool succeed)
    {
      // With no store given, or an empty one, snapshots go to a Snapshots folder under the user's
      // Personal folder.
      var defaultLocationFolder = FileSystemPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).Combine(@"Snapshots");
      var storeFolder = artefactsStore == null || artefactsStore == FileSystemPath.Empty ? defaultLocationFolder : artefactsStore;
      if (!storeFolder.ExistsDirectory)
        storeFolder.CreateDirectory();
      // Creating the folder and the temporary destination file happens outside the try block, so
      // failures there are thrown to the caller.
      var destFile =
        FileSystemDefinition.CreateTemporaryFile(storeFolder, ".tmp", string.Format(ArtefactNameTemplate, DateTime.Now.ToUniversalTime()));
      try
      {
        var progressIndicator = NullProgressIndicator.Create();
        // Within the same folder the snapshot is moved; otherwise it is copied and then the source
        // is deleted.
        if (storeFolder.Equals(indexFile.Directory))
          JetBrains.Profiler.Snapshot.Storage.SnapshotUtil.Move(progressIndicator, indexFile, destFile);
        else
        {
          JetBrains.Profiler.Snapshot.Storage.SnapshotUtil.Copy(progressIndicator, indexFile, destFile);
          JetBrains.Profiler.Snapshot.Storage.SnapshotUtil.Delete(progressIndicator, indexFile);
        }
      }
      catch (System.Exception)
      {
        // Any exception during the transfer reports failure and returns the original index file
        // path instead of the destination.
        succeed = false;
        return indexFile;
      }
      succeed = true;
      return destFile;
    }
  }
}
