// Stand-in for the IDE platform's named pipe listing (JetBrains.Util.NamedPipes.NamedPipeUtils)
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JetBrains.Util.NamedPipes
{
  public static class NamedPipeUtils
  {
    public static IList<string> GetNamedPipeNames(string pattern) =>
      Directory.GetFiles(@"\\.\pipe\", pattern).Select(Path.GetFileName).ToList();
  }
}
