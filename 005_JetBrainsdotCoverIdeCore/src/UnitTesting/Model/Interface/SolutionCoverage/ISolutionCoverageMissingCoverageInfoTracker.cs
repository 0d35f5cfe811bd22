/*
 * Tracks whether solution coverage info exists and which sessions lack it, with a check for one
 * test element in one session. CoverageInfoChanged signals updates, and WhenIdle returns a task
 * that callers can await until the tracker is idle.
 */
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageMissingCoverageInfoTracker
  {
    IProperty<bool> CoverageInfoExists { get; }

    IReadonlyCollectionEvents<IUnitTestSession> SessionsWithMissingCoverageInfo { get; }

    bool TestCoverageInfoIsMissing(IUnitTestSession session, IUnitTestElement element);

    ISimpleSignal CoverageInfoChanged { get; }

    Task WhenIdle();
  }
}
