/*
 * Gives continuous testing a hook that is called with the build request before a build starts.
 */
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingBuildHelper
  {
    void OnBeforeBuildStarted(SolutionBuilderRequest solutionBuilderRequest);
  }
}
