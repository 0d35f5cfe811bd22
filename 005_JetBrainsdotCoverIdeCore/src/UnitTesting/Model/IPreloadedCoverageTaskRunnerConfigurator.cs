/*
 * Adjusts the configuration of preloaded runners and signals when reconfiguration is required.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  internal interface IPreloadedCoverageTaskRunnerConfigurator
  {
    void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration);

    ISimpleSignal ReconfigurationRequired { get; }
  }
}
