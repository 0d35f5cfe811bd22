using JetBrains.Application.Settings;
using JetBrains.dotCover.RiderPlugin.Backend.FilterManagement;
using Tests.CoverageInteractiveCore;

namespace Tests.CoverageIdePlugin
{
  internal static class PluginShell
  {
    /// <summary>
    /// The coverage shell with the IDE plugin's part loaded.
    /// </summary>
    public static CoverageShell Create(SettingsStore settings = null) => new CoverageShell(new[] {typeof(RiderFilterSettingsAccessor).Assembly}, settings ?? new SettingsStore());
  }
}
