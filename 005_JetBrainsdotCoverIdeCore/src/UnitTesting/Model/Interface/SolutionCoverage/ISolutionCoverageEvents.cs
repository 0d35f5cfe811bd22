/*
 * Exposes a signal raised when solution coverage starts.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageEvents
  {
    ISimpleSignal CoverageStarted { get; }
  }
}
