/*
 * Runs coverage for the tests in a session whose coverage info is missing.
 */
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ICoverTestsWithMissingCoverageInfoRoutine
  {
    void Execute(IUnitTestSession session);
  }
}
