/*
 * Declares an environment-level settings key with one boolean entry, defaulting to true, that
 * turns the document coverage indicator on or off.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.DocumentSummary.Model.Interface
{
  [SettingsKey(typeof (EnvironmentSettings), "Document Coverage Indicator")]
  public class DocumentSummarySettings
  {
    [SettingsEntry(true, "ShowDocumentCoverageIndicator")]
    public readonly bool ShowDocumentCoverageIndicator;
  }
}
