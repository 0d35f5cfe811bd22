/*
 * Wraps another host provider so that every controller it creates is a
 * ContinuousTestingHostController around the inner provider's controller. Identity and
 * availability come unchanged from the inner provider. Build suppression is reported as true, and
 * building is instead done by the build stage that the created controller registers in the launch
 * container.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  internal class ContinuousTestingHostProvider : IHostProvider
  {
    private readonly IHostProvider myInternalHostProvider;
    private readonly ISettingsStore mySettingsStore;
    private readonly IBuildStarter myBuildStarter;
    private readonly IOutdatedTestsDetector myOutdatedTestsDetector;

    public ContinuousTestingHostProvider([NotNull] IHostProvider internalHostProvider,
      [NotNull] ISettingsStore settingsStore,
      [CanBeNull] IBuildStarter buildStarter,
      [CanBeNull] IOutdatedTestsDetector outdatedTestsDetector)
    {
      myInternalHostProvider = internalHostProvider;
      mySettingsStore = settingsStore;
      myBuildStarter = buildStarter;
      myOutdatedTestsDetector = outdatedTestsDetector;
    }

    public string ID => myInternalHostProvider.ID;

    public HostProviderAvailability GetAvailability()
    {
      return myInternalHostProvider.GetAvailability();
    }

    public HostProviderAvailability GetAvailability(IUnitTestElement element)
    {
      return myInternalHostProvider.GetAvailability(element);
    }

    public bool SuppressBuild()
    {
      return true;
    }

    /// <summary>
    /// The settings store, build starter and detector are shared by all controllers this provider
    /// creates; only the inner controller and the launch differ per call. A null starter or
    /// detector is passed on unchanged, which selects the tracking build stage or leaves out
    /// outdated-test detection.
    /// </summary>
    public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch)
    {
      var internalHostController = myInternalHostProvider.CreateHostController(launch);

      return new ContinuousTestingHostController(internalHostController, launch, mySettingsStore, myBuildStarter, myOutdatedTestsDetector);
    }
  }
}
