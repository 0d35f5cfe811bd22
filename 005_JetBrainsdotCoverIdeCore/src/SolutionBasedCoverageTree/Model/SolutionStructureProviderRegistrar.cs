/*
 * For every consumer in the registry, both current and future ones, passes the solution's
 * structure provider under a lifetime that ends with that consumer's presence in the view.
 */
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  [SolutionComponent]
  internal class SolutionStructureProviderRegistrar
  {
    public SolutionStructureProviderRegistrar(Lifetime lifetime, ISolutionStructureProvider provider,
                                              ISolutionStructureConsumersRegistry consumersRegistry)
    {
      consumersRegistry.Consumers.View(lifetime, (lt, consumer) => consumer.SetSolutionStructureProvider(lt, provider));
    }
  }
}
