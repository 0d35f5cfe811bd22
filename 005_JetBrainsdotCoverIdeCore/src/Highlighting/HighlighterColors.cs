/*
 * Holds light and dark theme palettes as hex strings for coverage highlighting, with code
 * background colors and scroll marker colors. In both palettes the covered entry and the
 * covered-by-successful-tests entry share one value, so those two states look the same. The
 * highlighter registration attributes read these values, which is why they must stay compile-time
 * constants.
 */
namespace JetBrains.dotCover.Ide.Core.Highlighting
{
  public static class HighlighterColorsLight
  {
    public const string CoveredCode = "#C5F4A6";
    public const string CoveredByFailedTestsCode = "#FDB7BD";
    public const string CoveredBySuccessfulTestsCode = "#C5F4A6";
    public const string UncoveredCode = "#D8D8D8";

    public const string CoveredMarker = "#7FEC38";
    public const string CoveredByFailedTestsMarker = "#C34C66";
    public const string CoveredBySuccessfulTestsMarker = "#7FEC38";
    public const string UncoveredMarker = "#C4C4C4";
  }

  public static class HighlighterColorsDark
  {
    public const string CoveredCode = "#54732C";
    public const string CoveredByFailedTestsCode = "#823838";
    public const string CoveredBySuccessfulTestsCode = "#54732C";
    public const string UncoveredCode = "#4D4D49";

    public const string CoveredMarker = "#90FF00";
    public const string CoveredByFailedTestsMarker = "#AF3434";
    public const string CoveredBySuccessfulTestsMarker = "#90FF00";
    public const string UncoveredMarker = "#BBBCAA";
  }
}
