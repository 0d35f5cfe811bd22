/*
 * Runs the launch stages that wait for a build and that find outdated tests. Both build stages
 * share the base Run: a subclass supplies the build request, and Run waits for that request to
 * finish. Run ends quietly when there is no request and throws OperationCanceledException when the
 * build was aborted. The tracking stage only attaches to a build that is already in progress. The
 * detection stage stores the detector's result in OutdatedTests, which is read after Run
 * completes.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages
{
  /// <summary>
  /// The launch's build: the stage ends when the build it obtains has finished; an aborted build
  /// cancels the launch.
  /// </summary>
  internal abstract class ContinuousTestingBuildStageBase : IUnitTestLaunchStage
  {
    protected ContinuousTestingBuildStageBase(IUnitTestLaunch launch, IThreading threading)
    {
      Launch = launch;
    }

    protected IUnitTestLaunch Launch { get; }

    /// <summary>
    /// Subclasses decide where the request comes from, and a null result is allowed: Run then
    /// returns at once without waiting.
    /// </summary>
    protected abstract Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken cancellationToken);

    public async Task Run(CancellationToken cancellationToken)
    {
      var request = await ObtainSolutionBuilderRequest(cancellationToken).ConfigureAwait(false);
      if (request == null)
        return;
      var finished = new TaskCompletionSource<bool>();
      // The callback turns the request's completion into a task whose result is true unless the
      // build was aborted; TrySetResult ignores any second call instead of throwing.
      request.ContinueWith(request.Lifetime, finishedRequest => finished.TrySetResult(!finishedRequest.IsAborted));
      if (!await finished.Task.ConfigureAwait(false))
        throw new OperationCanceledException("The build was aborted");
    }
  }
}

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  /// <summary>
  /// Waits for a build that runs already, when there is one.
  /// </summary>
  internal class TrackingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    private readonly ISolutionBuilder mySolutionBuilder;

    public TrackingContinuousTestingBuildStage(IUnitTestLaunch launch, ISolutionBuilder solutionBuilder, IThreading threading) : base(launch, threading)
    {
      mySolutionBuilder = solutionBuilder;
    }

    /// <summary>
    /// Starts no build of its own: when no build is running the request is null, so the base Run
    /// returns without waiting.
    /// </summary>
    protected override Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken cancellationToken) =>
      Task.FromResult(mySolutionBuilder.TryGetCurrentRunningRequest());
  }
}

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection
{
  /// <summary>
  /// Finds the outdated tests before the tests run.
  /// </summary>
  internal class DetectOutdatedTestsStage : IUnitTestLaunchStage
  {
    private readonly IOutdatedTestsDetector myOutdatedTestsDetector;

    public DetectOutdatedTestsStage(IOutdatedTestsDetector outdatedTestsDetector)
    {
      myOutdatedTestsDetector = outdatedTestsDetector;
    }

    public IEnumerable<UnitTestSessionTestId> OutdatedTests { get; private set; }

    public async Task Run(CancellationToken cancellationToken)
    {
      // OutdatedTests stays null until this await completes, so read it only after Run has
      // finished.
      OutdatedTests = await myOutdatedTestsDetector.GetOrCreateDetectOutdatedTestsTask().ConfigureAwait(false);
    }
  }
}
