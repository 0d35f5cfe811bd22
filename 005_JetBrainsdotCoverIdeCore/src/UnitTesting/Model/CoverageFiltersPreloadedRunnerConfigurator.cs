/*
 * Copies the unit-testing attribute and coverage filters into the preloaded coverage runner's
 * configuration. It reuses the filter provider's change signal as its reconfiguration signal, so
 * any filter change asks for the runner to be reconfigured. Firings are logged for the component
 * lifetime.
 */
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class CoverageFiltersPreloadedRunnerConfigurator : IPreloadedCoverageTaskRunnerConfigurator
  {
    private readonly IUnitTestingFiltersProvider myFiltersProvider;

    public CoverageFiltersPreloadedRunnerConfigurator(IUnitTestingFiltersProvider filtersProvider, ILogger logger, Lifetime lifetime)
    {
      myFiltersProvider = filtersProvider;
      ReconfigurationRequired = filtersProvider.FiltersChanged;
      ReconfigurationRequired.LogFirings(lifetime, logger);
    }

    public ISimpleSignal ReconfigurationRequired { get; }

    /// <summary>
    /// The filters are fetched at call time, so each reconfiguration gets the provider's current
    /// values.
    /// </summary>
    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      runnerConfiguration.AttributeFilters = myFiltersProvider.GetAttributeFilters();
      runnerConfiguration.CoverageFilters = myFiltersProvider.GetCoverageFilters();
    }
  }
}
