/*
 * Records which solution build requests continuous testing started, so other code can tell them
 * apart from other builds. A request is added when it is registered and removed when its lifetime
 * ends. Every access to the set is made under a lock, including the removal that runs on the
 * request's lifetime termination.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting
{
  /// <summary>
  /// The builds that continuous testing started itself, each until it ends.
  /// </summary>
  [SolutionComponent]
  internal class ContinuousTestingOwnBuildsRegistry : IContinuousTestingOwnBuildsRegistry
  {
    private readonly HashSet<SolutionBuilderRequest> myBuilds = new HashSet<SolutionBuilderRequest>();

    public void RegisterBuild(SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myBuilds)
        myBuilds.Add(solutionBuilderRequest);
      solutionBuilderRequest.Lifetime.OnTermination(() => { lock (myBuilds) myBuilds.Remove(solutionBuilderRequest); });
    }

    public bool IsOwnBuild(SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myBuilds)
        return myBuilds.Contains(solutionBuilderRequest);
    }
  }
}
