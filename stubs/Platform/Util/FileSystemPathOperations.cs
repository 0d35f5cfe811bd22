// Stand-in for the IDE platform's file and folder operations on paths (JetBrains.Util.FileSystemPathEx, FileSystemPathOpenEx, FileSystemDefinition)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JetBrains.Util
{
  public static class FileSystemPathFolderEx
  {
    public static IList<FileSystemPath> GetChildDirectories(this FileSystemPath path) =>
      path.ExistsDirectory ? Directory.GetDirectories(path.FullPath).OrderBy(d => d, StringComparer.Ordinal).Select(FileSystemPath.Parse).ToList() : new List<FileSystemPath>();
  }

  public static class FileSystemPathOpenEx
  {
    public static Stream OpenFileForAppend(FileSystemPath path) => new FileStream(path.FullPath, FileMode.Append, FileAccess.Write, FileShare.Read);
  }

  public static partial class FileSystemDefinition
  {
    public static FileSystemPath CreateTemporaryFile(FileSystemPath folder, string extension, string prefix)
    {
      while (true)
      {
        var path = folder.Combine(prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
        try
        {
          new FileStream(path.FullPath, FileMode.CreateNew).Dispose();
          return path;
        }
        catch (IOException) when (File.Exists(path.FullPath))
        {
        }
      }
    }
  }
}
