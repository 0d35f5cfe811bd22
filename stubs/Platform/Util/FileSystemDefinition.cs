// Stand-in for the IDE platform's temporary folder helpers (JetBrains.Util.FileSystemDefinition)
using System;
using System.IO;

namespace JetBrains.Util
{
  public static partial class FileSystemDefinition
  {
    public static TemporaryDirectory CreateTemporaryDirectory(string root, string name)
    {
      var directory = Path.Combine(root, name + "_" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      return new TemporaryDirectory(directory);
    }
  }

  public class TemporaryDirectory
  {
    public TemporaryDirectory(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }

    public void Delete() => Directory.Delete(FullPath, true);
  }
}
