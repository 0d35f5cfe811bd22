/*
 * Registers dotCover's editor highlighters with the text control markup system: one group named
 * dotCover at high priority, plus eight highlighters. They form four pairs (covered, uncovered,
 * covered by successful tests, covered by failed tests), and each pair has a text background
 * effect and a right scroll marker effect. Ids are built at compile time from two private base
 * strings, and colors come from the light and dark palette classes.
 */
using JetBrains.TextControl.DocumentMarkup;

namespace JetBrains.dotCover.Ide.Core.Highlighting
{
  // The group id literal dotCover is repeated in every highlighter attribute below, so renaming
  // the group means changing each occurrence; all eight highlighters set TransmitUpdates.
  [RegisterHighlighterGroup(
    "dotCover",
    displayName: "dotCover",
    priority: HighlighterGroupPriority.HIGH,
    RiderNamesProviderType = typeof(DotCoverSettingsNamesProvider))]
  [RegisterHighlighter(
    HighlighterIds.UncoveredCode,
    GroupId = "dotCover",
    EffectType = EffectType.TEXT,
    BackgroundColor = HighlighterColorsLight.UncoveredCode,
    DarkBackgroundColor = HighlighterColorsDark.UncoveredCode,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.UncoveredMarker,
    GroupId = "dotCover",
    EffectType = EffectType.RIGHT_SCROLL_MARKER,
    BackgroundColor = HighlighterColorsLight.UncoveredMarker,
    DarkBackgroundColor = HighlighterColorsDark.UncoveredMarker,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredCode,
    GroupId = "dotCover",
    EffectType = EffectType.TEXT,
    BackgroundColor = HighlighterColorsLight.CoveredCode,
    DarkBackgroundColor = HighlighterColorsDark.CoveredCode,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredMarker,
    GroupId = "dotCover",
    EffectType = EffectType.RIGHT_SCROLL_MARKER,
    BackgroundColor = HighlighterColorsLight.CoveredMarker,
    DarkBackgroundColor = HighlighterColorsDark.CoveredMarker,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredBySuccessfulTestsCode,
    GroupId = "dotCover",
    EffectType = EffectType.TEXT,
    BackgroundColor = HighlighterColorsLight.CoveredBySuccessfulTestsCode,
    DarkBackgroundColor = HighlighterColorsDark.CoveredBySuccessfulTestsCode,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredBySuccessfulTestsMarker,
    GroupId = "dotCover",
    EffectType = EffectType.RIGHT_SCROLL_MARKER,
    BackgroundColor = HighlighterColorsLight.CoveredBySuccessfulTestsMarker,
    DarkBackgroundColor = HighlighterColorsDark.CoveredBySuccessfulTestsMarker,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredByFailedTestsCode,
    GroupId = "dotCover",
    EffectType = EffectType.TEXT,
    BackgroundColor = HighlighterColorsLight.CoveredByFailedTestsCode,
    DarkBackgroundColor = HighlighterColorsDark.CoveredByFailedTestsCode,
    TransmitUpdates = true)]
  [RegisterHighlighter(
    HighlighterIds.CoveredByFailedTestsMarker,
    GroupId = "dotCover",
    EffectType = EffectType.RIGHT_SCROLL_MARKER,
    BackgroundColor = HighlighterColorsLight.CoveredByFailedTestsMarker,
    DarkBackgroundColor = HighlighterColorsDark.CoveredByFailedTestsMarker,
    TransmitUpdates = true)]
  public static class HighlighterIds
  {
    // The base ids below both start with this text, so every code id and every marker id begins
    // with this prefix.
    public const string GroupPrefix = "dotCover Code";

    // Private because callers only need the full ids; each public id appends a parenthesised state
    // to one of these two bases.
    private const string BaseCodeHighlighterId = "dotCover Code Highlighter";
    private const string BaseMarkerHighlighterId = "dotCover Code Marker";

    // For example, CoveredCode becomes "dotCover Code Highlighter (Covered)".
    public const string CoveredCode = BaseCodeHighlighterId + " (Covered)";
    public const string CoveredByFailedTestsCode = BaseCodeHighlighterId + " (Covered by Failed Tests)";
    public const string CoveredBySuccessfulTestsCode = BaseCodeHighlighterId + " (Covered by Successful Tests)";

    public const string UncoveredCode = BaseCodeHighlighterId + " (Uncovered)";

    // Marker ids reuse the same suffixes as the code ids, so a code id and its marker id differ
    // only in their base string.
    public const string CoveredMarker = BaseMarkerHighlighterId + " (Covered)";
    public const string CoveredByFailedTestsMarker = BaseMarkerHighlighterId + " (Covered by Failed Tests)";
    public const string CoveredBySuccessfulTestsMarker = BaseMarkerHighlighterId + " (Covered by Successful Tests)";

    public const string UncoveredMarker = BaseMarkerHighlighterId + " (Uncovered)";
  }
}
