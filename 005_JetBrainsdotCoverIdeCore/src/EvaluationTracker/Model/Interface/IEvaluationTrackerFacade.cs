/*
 * Exposes a single call that fires a signal noting that an entity was used.
 */
namespace JetBrains.dotCover.Ide.Core.EvaluationTracker.Model.Interface
{
  public interface IEvaluationTrackerFacade
  {
    void FireEntityUsedSignal();
  }
}
