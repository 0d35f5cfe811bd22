/*
 * Passes the application-wide UseNGenImages setting into the preloaded coverage runner's
 * configuration. It owns a reconfiguration signal that fires whenever that setting changes, and
 * its firings are logged.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.Util;
using JetBrains.Lifetimes;
using JetBrains.DataFlow;
using JetBrains.Application.Settings.AutoTriggers;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class NgenPreloadedRunnerConfigurator : IPreloadedCoverageTaskRunnerConfigurator
  {
    [NotNull] private readonly IProperty<bool> myUseNgen;

    public NgenPreloadedRunnerConfigurator(Lifetime lifetime, ISettingsStore settingsStore, ILogger logger)
    {
      var store = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      // The live binding keeps this property current with edits to the setting for the component
      // lifetime.
      myUseNgen = store.GetValueProperty<GeneralSettingsKey, bool>(lifetime, k => k.UseNGenImages);

      ReconfigurationRequired = new SimpleSignal(lifetime, "NgenPreloadedRunnerConfigurator.ReconfigurationRequired");
      // The handler only signals. The new value itself is read later, when AdjustConfiguration
      // runs.
      myUseNgen.Change.Advise_NoAcknowledgement(lifetime, _ => ReconfigurationRequired.Fire());
      ReconfigurationRequired.LogFirings(lifetime, logger);
    }

    public ISimpleSignal ReconfigurationRequired { get; }

    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      runnerConfiguration.UseNgenImages = myUseNgen.Value;
    }
  }
}
