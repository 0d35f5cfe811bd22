/*
 * Supplies the task scheduler on which cumulative snapshot tasks run.
 */
using System.Threading.Tasks;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageThreading
  {
    TaskScheduler CumulativeSnapshotTasksScheduler { get; }
  }
}
