/*
 * Builds the hover tooltip for a coverage marker from its covered and uncovered statement counts.
 * A single statement gets a one-word state. Otherwise each nonzero kind is counted, with a bold
 * number, and the kinds are joined by a comma. When some range is not normal, the summary is shown
 * as the previous state under a notice that the document has changed.
 */
using System.Drawing;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.ProjectModel;
using JetBrains.UI.RichText;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.MarkerTooltipBuilders.SimpleCoverage
{
    [SolutionComponent]
    internal class SimpleCoverageMarkerTooltipBuilder : ISimpleCoverageMarkerTooltipBuilder
    {
        private static readonly TextStyle ourBoldTextStyle = new TextStyle {FontStyle = FontStyle.Bold};
        
        public RichTextBlock BuildTooltip(int coveredStatementsCount, int uncoveredStatementsCount, bool allRangesAreNormal)
        {
            var result = new RichTextBlock();
            var statementsCoverageSummaryText = new RichText();
            // With a total of exactly one, for example 0 covered and 1 uncovered, no count is
            // shown: "Statement uncovered".
            if (coveredStatementsCount + uncoveredStatementsCount == 1)
            {
                statementsCoverageSummaryText.Append("Statement ").Append(coveredStatementsCount > 0 ? "covered" : "uncovered");
            }
            else
            {
                if (coveredStatementsCount > 0)
                {
                    statementsCoverageSummaryText.Append(CreateStatementsCountText(coveredStatementsCount)).Append(" covered");
                }
                if (uncoveredStatementsCount > 0)
                {
                    // The comma appears only after a covered part. So 3 and 2 give "3 statements
                    // covered, 2 statements uncovered", 0 and 2 give "2 statements uncovered", and
                    // 0 and 0 leave the summary empty.
                    if (!statementsCoverageSummaryText.IsEmpty)
                    {
                        statementsCoverageSummaryText.Append(", ", TextStyle.Default);
                    }
                    statementsCoverageSummaryText.Append(CreateStatementsCountText(uncoveredStatementsCount)).Append(" uncovered");
                }
            }

            // Changed ranges make the counts describe the last analysis rather than the current
            // text.
            if (!allRangesAreNormal)
            {
                result.Add("Document has been changed since the coverage analysis was performed.");
                result.Add(" ");
                result.Add(new RichText("Previous state: ", ourBoldTextStyle).Append(statementsCoverageSummaryText));
            }
            else
            {
                result.Add(statementsCoverageSummaryText);
            }
            
            return result;
        }

        private static RichText CreateStatementsCountText(int statementsCount)
        {
            // Only the number is bold. A count of 1 gives "1 statement" and 4 gives "4
            // statements".
            return new RichText(statementsCount.ToString(), ourBoldTextStyle).Append($" statement{(statementsCount == 1 ? "" : "s")}");
        }
    }
}
