/*
 * Exposes the current solution, which may be null, and signals raised after the solution container
 * is created, after the solution opens, and before it closes.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface
{
  public interface ISolutionStateTracker
  {
    [CanBeNull]
    ISolution Solution { get; }

    ISignal<ISolution> AfterSolutionContainerCreated { get; }

    ISignal<ISolution> AfterSolutionOpened { get; }

    ISignal<ISolution> BeforeSolutionClosed { get; }
  }
}
