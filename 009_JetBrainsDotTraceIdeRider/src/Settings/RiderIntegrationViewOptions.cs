/*
 * A settings key holding one flag for showing the top methods, off by default, and an interface
 * exposing the tool window's two view toggles as data controllers.
 */
using JetBrains.Application.Settings;
using JetBrains.Common.Util.DataPipes;

namespace JetBrains.DotTrace.Ide.Rider.Settings
{
  [SettingsKey(typeof(object), "Profiler views in the IDE")]
  public class RiderIntegrationViewOptions
  {
    [SettingsEntry(false, "Show the top methods")]
    public bool ShowTopMethods;
  }

  /// <summary>
  /// The view toggles of the profiler's tool window.
  /// </summary>
  public interface IRiderViewSettingsProvider
  {
    IDataController<bool> ShowFlameGraph { get; }
    IDataController<bool> ShowTopMethods { get; }
  }
}
