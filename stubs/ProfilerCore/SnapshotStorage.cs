// Stand-in for the profiler core's snapshot file operations (JetBrains.Profiler.Snapshot.Storage.SnapshotUtil)
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.Profiler.Snapshot.Storage
{
  public static class SnapshotUtil
  {
    public static void Move(IProgressIndicator progress, FileSystemPath indexFile, FileSystemPath destIndexFile)
    {
      foreach (var suffix in GetSuffixes(indexFile))
        File.Move(indexFile.FullPath + suffix, destIndexFile.FullPath + suffix, true);
    }

    public static void Copy(IProgressIndicator progress, FileSystemPath indexFile, FileSystemPath destIndexFile)
    {
      foreach (var suffix in GetSuffixes(indexFile))
        File.Copy(indexFile.FullPath + suffix, destIndexFile.FullPath + suffix, true);
    }

    public static void Delete(IProgressIndicator progress, FileSystemPath indexFile)
    {
      foreach (var suffix in GetSuffixes(indexFile))
        File.Delete(indexFile.FullPath + suffix);
    }

    private static IList<string> GetSuffixes(FileSystemPath indexFile)
    {
      if (!indexFile.ExistsFile)
        throw new FileNotFoundException("Snapshot index file is missing", indexFile.FullPath);
      var parts = Directory.GetFiles(indexFile.Directory.FullPath, indexFile.Name + ".*")
        .Select(part => part.Substring(indexFile.FullPath.Length));
      return new[] {""}.Concat(parts).Distinct().ToList();
    }
  }
}
