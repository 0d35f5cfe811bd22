/*
 * Sets how much is built for continuous testing, ranging from test projects only to the whole
 * solution.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
  public enum ContinuousTestingBuildMode
  {
    TestProjects,
    TestProjectsAndProjectsWithCoverage,
    WholeSolution
  }
}
