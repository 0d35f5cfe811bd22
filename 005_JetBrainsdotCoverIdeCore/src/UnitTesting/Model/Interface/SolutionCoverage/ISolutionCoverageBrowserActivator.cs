/*
 * Exposes a signal raised when the solution coverage browser should be activated.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageBrowserActivator
  {
    ISimpleSignal ActivationRequested { get; }
  }
}
