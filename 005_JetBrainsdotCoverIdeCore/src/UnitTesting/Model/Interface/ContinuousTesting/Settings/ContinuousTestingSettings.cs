/*
 * Declares the continuous-testing-with-coverage settings, each with its default: the mode
 * description is shown, all files are not shadow-copied, test projects and projects with coverage
 * are built first, runs start on save, and outdated tests are found from code-model changes.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
  [SettingsKey(typeof(EnvironmentSettings), "Continuous testing with coverage")]
  public class ContinuousTestingSettings
  {
    [SettingsEntry(true, "Show the description of the run new and outdated mode")]
    public readonly bool ShowRunNewAndOutdatedModeDescription;

    [SettingsEntry(false, "Shadow-copy all files of the test run")]
    public readonly bool ShadowCopyAllFiles;

    [SettingsEntry(ContinuousTestingBuildMode.TestProjectsAndProjectsWithCoverage, "What to build before the tests run")]
    public readonly ContinuousTestingBuildMode BuildMode;

    [SettingsEntry(ContinuousTestingTriggerMode.OnSave, "When continuous testing starts")]
    public readonly ContinuousTestingTriggerMode TriggerMode;

    [SettingsEntry(true, "Find the outdated tests from changes in the code model")]
    public readonly bool UsePsiBasedChangesDetection;
  }
}
