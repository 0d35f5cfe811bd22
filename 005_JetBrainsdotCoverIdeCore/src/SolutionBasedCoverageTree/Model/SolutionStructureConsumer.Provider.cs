using JetBrains.Application.Threading;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  internal partial class SolutionStructureConsumer
  {
    /// <summary>
    /// Builds the solution's coverage tree from the provider's structure in the background.
    /// </summary>
    public void SetSolutionStructureProvider(Lifetime lifetime, ISolutionStructureProvider solutionStructureProvider)
    {
      myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, () => CreateAllSolutionNodesInBackground(solutionStructureProvider, lifetime));
    }
  }
}
