/*
 * Wraps the regular host provider of a unit test session in a continuous testing host provider.
 * The constructor keeps the settings store, the first outdated-tests detector, and a delegate that
 * captures every dependency a build starter needs. Each GetHostProvider call runs that delegate to
 * build a new build starter for only the launched session, then wraps the given provider together
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  /// <summary>
  /// Gives each continuous testing launch the continuous testing host provider around the regular
  /// one, with a build starter of its own for the launched session.
  /// </summary>
  [SolutionComponent]
  internal class ContinuousTestingHostProviderFactory : IContinuousTestingHostProviderFactory
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly IOutdatedTestsDetector myOutdatedTestsDetector;
    private readonly Func<IUnitTestSession, IBuildStarter> myCreateBuildStarter;

    public ContinuousTestingHostProviderFactory(Lifetime lifetime, ISolution solution,
      IUnitTestingFiltersProvider unitTestingFiltersProvider, ISolutionBuilder solutionBuilder,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry, IEnumerable<IContinuousTestingBuildHelper> buildHelpers,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker, ISettingsStore settingsStore,
      IShellLocks shellLocks, ILogger logger, IEnumerable<IOutdatedTestsDetector> outdatedTestsDetectors)
    {
      mySettingsStore = settingsStore;
      // Only the first detector is used. With none registered this is null, and it is passed on as
      // null.
      myOutdatedTestsDetector = outdatedTestsDetectors.FirstOrDefault();
      // A new starter is made on every call, each with default advanced build settings and the
      // component's lifetime. The build helpers are enumerated into a new array each time.
      myCreateBuildStarter = session => new BuildStarter(lifetime, solution, new[] {session}, unitTestingFiltersProvider,
        solutionBuilder, new SolutionBuilderRequestAdvancedSettings(), ownBuildsRegistry, buildHelpers.ToArray(),
        missingCoverageInfoTracker, settingsStore, shellLocks, logger);
    }

    /// <summary>
    /// hostProvider is the provider being wrapped, and the new provider gets the session's own
    /// build starter.
    /// </summary>
    public IHostProvider GetHostProvider(IUnitTestSession session, IHostProvider hostProvider) =>
      new ContinuousTestingHostProvider(hostProvider, mySettingsStore, myCreateBuildStarter(session), myOutdatedTestsDetector);
  }
}
