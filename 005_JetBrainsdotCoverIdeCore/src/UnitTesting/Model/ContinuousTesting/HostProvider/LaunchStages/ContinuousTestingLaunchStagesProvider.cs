/*
 * Supplies the ordered stage list for a continuous testing launch, resolving each stage from the
 * launch container. The build stage comes first and is resolved by its base type, so the stage
 * chosen by the host controller is used. Outdated-test detection is included only when it was
 * registered. The attribute lets this provider be picked up as a continuous-testing launch
 * component.
 */
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages
{
  [ContinuousTestingLaunchComponent]
  internal class ContinuousTestingLaunchStagesProvider : DefaultUnitTestLaunchStagesProvider
  {
    private readonly IComponentContainer myContainer;

    public ContinuousTestingLaunchStagesProvider(IComponentContainer container) : base(container)
    {
      myContainer = container;
    }

    public override IEnumerable<IUnitTestLaunchStage> GetStages(IUnitTestLaunch launch)
    {
      yield return myContainer.GetComponent<ContinuousTestingBuildStageBase>();
      yield return myContainer.GetComponent<RefreshProjectPropertiesStage>();
      yield return myContainer.GetComponent<DiscoveryStage>();
      // TryGetComponent is needed because this stage is registered only when a detector exists;
      // GetComponent would fail without it.
      var detectOutdatedTestsStage = myContainer.TryGetComponent<DetectOutdatedTestsStage>();
      if (detectOutdatedTestsStage != null)
        yield return detectOutdatedTestsStage;
      yield return myContainer.GetComponent<BuildPipelineStage>();
      yield return myContainer.GetComponent<ApplyRulesStage>();
      yield return myContainer.GetComponent<RunTestsStage>();
      yield return myContainer.GetComponent<FinishLaunchStage>();
    }
  }
}
