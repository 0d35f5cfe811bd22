/*
 * Declares one environment-level coverage setting, on by default, that tells coverage runs to use
 * the native images of assemblies when they exist.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  [SettingsKey(typeof(EnvironmentSettings), "General coverage settings")]
  public class GeneralSettingsKey
  {
    [SettingsEntry(true, "Use the native images of the assemblies when they exist")]
    public readonly bool UseNGenImages;
  }
}
