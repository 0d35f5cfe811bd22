/*
 * Records build requests as continuous testing's own builds, so that a later check can tell those
 * builds apart from others.
 */
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingOwnBuildsRegistry
  {
    void RegisterBuild(SolutionBuilderRequest solutionBuilderRequest);

    bool IsOwnBuild(SolutionBuilderRequest solutionBuilderRequest);
  }
}
