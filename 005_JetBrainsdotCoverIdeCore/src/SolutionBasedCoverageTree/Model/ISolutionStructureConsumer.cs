/*
 * Receives a solution structure provider together with the lifetime during which the consumer may
 * use it.
 */
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  public interface ISolutionStructureConsumer
  {
    void SetSolutionStructureProvider(
      Lifetime lifetime,
      ISolutionStructureProvider solutionStructureProvider);
  }
}
