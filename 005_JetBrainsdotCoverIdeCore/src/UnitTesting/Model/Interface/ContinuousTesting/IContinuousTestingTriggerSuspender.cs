/*
 * Suspends and resumes the continuous testing trigger and reports whether it is suspended.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  public interface IContinuousTestingTriggerSuspender
  {
    void Suspend();
    void Resume();
    bool IsSuspended();
  }
}
