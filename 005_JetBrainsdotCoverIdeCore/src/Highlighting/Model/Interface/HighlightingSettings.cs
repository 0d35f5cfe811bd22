/*
 * Declares the persisted coverage highlighting options under the environment settings root. Each
 * field is an entry whose first attribute argument is its default value.
 */
using JetBrains.Application.Settings;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface
{
    [SettingsKey(typeof(JetBrains.Application.Settings.WellKnownRootKeys.EnvironmentSettings), "Coverage Highlighting")]
    public class HighlightingSettings
    {
        [SettingsEntry(true, "HighlightingEnabled")] public readonly bool HighlightingEnabled;

        /// <summary>
        /// With a null default, no snapshot location is stored until one is set.
        /// </summary>
        [SettingsEntry(null, "HighlightingSourceSnapshotLocation")]
        public readonly string HighlightingSourceSnapshotLocation;

        [SettingsEntry(HighlightingMode.OnlyMarkers, "HighlightingMode")] public readonly HighlightingMode HighlightingMode;

        [SettingsEntry(true, "ConsiderUnitTestResultsInHighlightingColors")] 
        public readonly bool ConsiderUnitTestResultsInHighlightingColors;

        [SettingsEntry(false, "UseShapedMarkers")] public readonly bool UseShapedMarkers;
    }
}
