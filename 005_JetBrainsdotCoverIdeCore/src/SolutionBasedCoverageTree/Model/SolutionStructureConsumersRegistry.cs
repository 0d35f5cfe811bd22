/*
 * Keeps solution structure consumers in a viewable collection. Each consumer stays in it until the
 * lifetime it was registered with ends, so viewers see additions and removals as they happen.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  [ShellComponent]
  internal class SolutionStructureConsumersRegistry : ISolutionStructureConsumersRegistry
  {
    [NotNull] private readonly CollectionEvents<ISolutionStructureConsumer> myConsumers;

    public SolutionStructureConsumersRegistry(Lifetime lifetime)
    {
      myConsumers = new CollectionEvents<ISolutionStructureConsumer>(lifetime, "SolutionStructureConsumersRegistry.Consumers");
    }

    public void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer)
    {
      myConsumers.Add(lifetime, consumer);
    }

    [NotNull]
    public IViewable<ISolutionStructureConsumer> Consumers => myConsumers;
  }
}
