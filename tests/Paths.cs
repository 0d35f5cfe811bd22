/*
 * Finds the solution folder by walking up from the test binaries until a folder holds Parts.slnx.
 */
using System;
using System.IO;

namespace Tests
{
  internal static class Paths
  {
    public static string SolutionDir()
    {
      var dir = AppContext.BaseDirectory;
      while (!File.Exists(Path.Combine(dir, "Parts.slnx")))
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      return dir;
    }
  }
}
