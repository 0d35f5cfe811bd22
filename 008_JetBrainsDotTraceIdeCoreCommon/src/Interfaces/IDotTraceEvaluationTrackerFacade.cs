/*
 * Single callback for signalling that a tracked entity was used.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface IDotTraceEvaluationTrackerFacade 
  {
    void FireEntityUsed();
  }
}
