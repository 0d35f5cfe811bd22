/*
 * Provides the task that yields a solution build request for the build launch stage.
 */
using System.Threading.Tasks;
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  internal interface IBuildStarter
  {
    Task<SolutionBuilderRequest> GetOrCreateStartBuildTask();
  }
}
