/*
 * Wraps another task runner host controller so that a unit test launch runs with
 * continuous-testing behavior, passing nearly every call straight to the inner controller. Before
 * the inner controller handles the launch start, it sets the launch's shadow-copy option from the
 * application-wide continuous testing settings. It rejects runs that use the MsTest Metro strategy
 * before the inner controller prepares them. It also adds continuous-testing build and detection
 * stages to the launch container and adds the continuous-testing component attribute to the inner
 * controller's attribute types.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  internal class ContinuousTestingHostController : ITaskRunnerHostController, IDisposable
  {
    private readonly ITaskRunnerHostController myInternalHostController;
    private readonly IUnitTestLaunch myLaunch;
    private readonly ISettingsStore mySettingsStore;
    private readonly IBuildStarter myBuildStarter;
    private readonly IOutdatedTestsDetector myOutdatedTestsDetector;

    public ContinuousTestingHostController([NotNull] ITaskRunnerHostController internalHostController,
      [NotNull] IUnitTestLaunch launch, [NotNull] ISettingsStore settingsStore,
      [CanBeNull] IBuildStarter buildStarter,
      [CanBeNull] IOutdatedTestsDetector outdatedTestsDetector)
    {
      myInternalHostController = internalHostController;
      myLaunch = launch;
      mySettingsStore = settingsStore;
      myBuildStarter = buildStarter;
      myOutdatedTestsDetector = outdatedTestsDetector;
    }

    public string HostId => myInternalHostController.HostId;

    /// <summary>
    /// Either branch registers a build stage, so the container always gets exactly one of the two
    /// build stages. The outdated-tests stage and its detector are registered only when a detector
    /// was supplied, which is why the stages provider looks that stage up optionally.
    /// </summary>
    public void SupplementContainer(ComponentContainer container)
    {
      if (myBuildStarter != null)
      {
        container.Register(myBuildStarter);
        container.Register<BuildingContinuousTestingBuildStage>();
      }
      else
        container.Register<TrackingContinuousTestingBuildStage>();

      if (myOutdatedTestsDetector != null)
      {
        container.Register(myOutdatedTestsDetector);
        container.Register<DetectOutdatedTestsStage>();
      }
    }

    /// <summary>
    /// Appends the continuous-testing attribute to the inner controller's types; for example, [A,
    /// B] becomes [A, B, ContinuousTestingLaunchComponentAttribute]. When the inner controller
    /// returns null or an empty array, the result is that single attribute type.
    /// </summary>
    public Type[] GetSupplementaryContainerAttributeTypes()
    {
      var attributeTypes = myInternalHostController.GetSupplementaryContainerAttributeTypes();
      if (!attributeTypes.IsNullOrEmpty())
        return attributeTypes.Concat(typeof(ContinuousTestingLaunchComponentAttribute)).ToArray();

      return new[] { typeof(ContinuousTestingLaunchComponentAttribute) };
    }

    /// <summary>
    /// Settings are changed before awaiting the inner controller, so the inner controller's
    /// AfterLaunchStarted already sees the adjusted shadow-copy value.
    /// </summary>
    public async Task AfterLaunchStarted()
    {
      CustomizeLaunchSettings(myLaunch);
      await myInternalHostController.AfterLaunchStarted().ConfigureAwait(false);
    }

    public Task BeforeLaunchFinished() =>
      myInternalHostController.BeforeLaunchFinished();

    public ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) =>
      myInternalHostController.GetClientControllerInfo(run);

    /// <summary>
    /// The check comes first, so the inner controller's PrepareForRun is never reached for a Metro
    /// strategy run.
    /// </summary>
    public async Task PrepareForRun(IUnitTestRun run)
    {
      if (run.RunStrategy is IMsTestMetroStrategy)
        throw new NotSupportedException("Windows Store tests are not supported by Continuous Testing");

      await myInternalHostController.PrepareForRun(run).ConfigureAwait(false);
    }

    public Task CleanupAfterRun(IUnitTestRun run) =>
      myInternalHostController.CleanupAfterRun(run);

    public void Cancel(IUnitTestRun run) => myInternalHostController.Cancel(run);

    public void Abort(IUnitTestRun run) => myInternalHostController.Abort(run);

    public IPreparedProcess StartProcess(ProcessStartInfo startInfo, IUnitTestRun run,
      ILogger logger) => myInternalHostController.StartProcess(startInfo, run, logger);

    /// <summary>
    /// Reads through a transient application-wide binding on each call. ShadowCopyAllFiles true
    /// maps to External and false maps to Internal.
    /// </summary>
    private void CustomizeLaunchSettings(IUnitTestLaunch launch)
    {
      var settingsStorage = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      launch.Settings.TestRunner.ShadowCopy.Value = settingsStorage.GetValue((ContinuousTestingSettings s) => s.ShadowCopyAllFiles)
          ? ShadowCopyOption.External
          : ShadowCopyOption.Internal;
    }

    /// <summary>
    /// Disposal goes only to the inner controller, because this wrapper holds no disposable state
    /// of its own.
    /// </summary>
    public void Dispose() => ((IDisposable) myInternalHostController).Dispose();
  }
}
