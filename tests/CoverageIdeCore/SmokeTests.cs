using JetBrains.ProjectModel;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Xunit;

namespace Tests.CoverageIdeCore
{
  public class SmokeTests
  {
    [Fact]
    public void ASolutionOpens()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      Assert.NotNull(solution);
      shell.OpenWorkspace();
    }
  }
}
