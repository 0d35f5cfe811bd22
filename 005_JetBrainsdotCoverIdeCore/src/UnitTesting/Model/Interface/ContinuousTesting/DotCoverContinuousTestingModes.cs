/*
 * Defines two extra continuous-testing modes, each built from an id and a display name, and an
 * event argument that carries the trigger mode chosen in settings.
 */
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  /// <summary>
  /// The continuous testing modes that use coverage to find the outdated tests.
  /// </summary>
  public static class DotCoverContinuousTestingModes
  {
    public static readonly ContinuousTestingMode CoverNewAndOutdated = new ContinuousTestingMode("CoverNewAndOutdated", "Cover new and outdated tests");
    public static readonly ContinuousTestingMode RunNewAndOutdated = new ContinuousTestingMode("RunNewAndOutdated", "Run new and outdated tests (dotCover)");
  }

  /// <summary>
  /// Carries the trigger mode that starts continuous testing; it is set once in the constructor and
  /// cannot change afterwards.
  /// </summary>
  public class ContinuousTestingTriggerEventArgs : System.EventArgs
  {
    public ContinuousTestingTriggerEventArgs(Settings.ContinuousTestingTriggerMode triggerMode)
    {
      TriggerMode = triggerMode;
    }

    public Settings.ContinuousTestingTriggerMode TriggerMode { get; }
  }
}
