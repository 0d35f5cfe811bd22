using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  /// <summary>
  /// Build stage that obtains its request from the shared build starter and aborts that build when
  /// the run is cancelled.
  /// </summary>
  internal class BuildingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    private readonly IBuildStarter myBuildStarter;
    private readonly ISolutionBuilder mySolutionBuilder;
    private readonly IThreading myThreading;

    public BuildingContinuousTestingBuildStage(IUnitTestLaunch launch, IBuildStarter buildStarter, ISolutionBuilder solutionBuilder, IThreading threading) : base(launch, threading)
    {
      myBuildStarter = buildStarter;
      mySolutionBuilder = solutionBuilder;
      myThreading = threading;
    }

    protected override Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken cancellationToken)
    {
      // The starter may return a task already shared with earlier launches, so this stage does not
      // own the build on its own.
      var initialBuildRequestTask = myBuildStarter.GetOrCreateStartBuildTask();

      // Runs only when the request was obtained; on fault or cancel no cancel hook is attached.
      initialBuildRequestTask.ContinueWith(t =>
      {
        var buildRequest = t.Result;

        // In a case when cancellationToken was already cancelled at this moment,
        // we hadn't have a chance to cancel a request.
        // In a working case (initially cancellationToken is not cancelled) when cancellationToken is cancelled,
        // registered action will be called and if requestToCancel is current builder running request - we'll cancel the build.
        // Otherwise (if build request has already been finished) we'll just do nothing - we won't interrupt other build.
        buildRequest.Lifetime.AddDispose(cancellationToken.Register(() =>
          myThreading.Tasks.StartNew(buildRequest.Lifetime, Scheduling.MainGuard, () =>
          {
            // Aborts only when this request is still the running one, so another build that has
            // since started is never interrupted.
            if (mySolutionBuilder.TryGetCurrentRunningRequest() == buildRequest)
              buildRequest.Abort();
          })));
      }, TaskContinuationOptions.OnlyOnRanToCompletion);

      return initialBuildRequestTask;
    }
  }
}
