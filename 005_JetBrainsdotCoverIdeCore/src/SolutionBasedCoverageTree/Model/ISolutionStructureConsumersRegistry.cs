/*
 * Collects solution structure consumers, each registered for a lifetime, and exposes them as a
 * viewable set for observers.
 */
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.SolutionBasedCoverageTree.Model
{
  internal interface ISolutionStructureConsumersRegistry
  {
    void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer);

    IViewable<ISolutionStructureConsumer> Consumers { get; }
  }
}
