/*
 * Keeps the currently open solution for shell-level code and fires signals around that solution's
 * lifetime. The solution-level notifier is created with an opened solution and hands the solution
 * and its lifetime to the tracker. The tracker stores the solution and fires the container-created
 * and opened signals, in that order. When the solution's lifetime ends, it fires the closing
 * signal and then clears the stored solution.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model
{
  /// <summary>
  /// The open solution, and the signals of its opening and closing.
  /// </summary>
  [ShellComponent]
  internal class SolutionStateTracker : ISolutionStateTracker
  {
    public SolutionStateTracker(Lifetime lifetime)
    {
      AfterSolutionContainerCreated = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionContainerCreated");
      AfterSolutionOpened = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionOpened");
      BeforeSolutionClosed = new Signal<ISolution>(lifetime, "SolutionStateTracker.BeforeSolutionClosed");
    }

    public ISolution Solution { get; private set; }
    public ISignal<ISolution> AfterSolutionContainerCreated { get; }
    public ISignal<ISolution> AfterSolutionOpened { get; }
    public ISignal<ISolution> BeforeSolutionClosed { get; }

    public void OnSolutionOpened(Lifetime solutionLifetime, ISolution solution)
    {
      // Set before any signal fires, so handlers can already read Solution.
      Solution = solution;
      AfterSolutionContainerCreated.Fire(solution);
      AfterSolutionOpened.Fire(solution);
      solutionLifetime.OnTermination(() =>
      {
        // Closing handlers still see Solution set, because it is cleared only after this signal.
        BeforeSolutionClosed.Fire(solution);
        Solution = null;
      });
    }
  }

  /// <summary>
  /// Tells the tracker of the solution while it is open.
  /// </summary>
  [SolutionComponent]
  internal class SolutionStateNotifier
  {
    public SolutionStateNotifier(Lifetime lifetime, ISolution solution, SolutionStateTracker tracker)
    {
      tracker.OnSolutionOpened(lifetime, solution);
    }
  }
}
