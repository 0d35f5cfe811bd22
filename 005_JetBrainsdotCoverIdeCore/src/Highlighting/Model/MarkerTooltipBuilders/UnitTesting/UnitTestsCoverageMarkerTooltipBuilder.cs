/*
 * Builds the tooltip for a coverage marker whose statements carry unit-test coverage details.
 * First it picks a header from the range statuses and test staleness. If every range is new, only
 * an "added" note is shown. If any range is outdated, modified or new, or any test is stale, a
 * change notice is followed by a previous-state summary. Otherwise a plain summary is shown. When
 * some statement has tests, passed, failed and outdated counts follow, directly for one statement
 * or per statement for up to five, and a click hint closes the tooltip.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.MarkerTooltipBuilders.UnitTesting
{
    [SolutionComponent]
    internal class UnitTestsCoverageMarkerTooltipBuilder : IUnitTestsCoverageMarkerTooltipBuilder
    {
        /// <summary>
        /// Statements beyond this count are replaced by a single "..." line.
        /// </summary>
        private const int MaxStatementsInTooltip = 5;
        private static readonly TextStyle ourBoldTextStyle = new TextStyle {FontStyle = FontStyle.Bold};

        public RichTextBlock BuildTooltip(IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statementsCoverageInfo)
        {
            var result = new RichTextBlock();
            // The input is materialised once because it is enumerated many times below.
            statementsCoverageInfo = statementsCoverageInfo.AsList();
            // All returns true on an empty sequence, so empty input also yields only the "added"
            // message.
            var allRangesAreNew = statementsCoverageInfo.All(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New);
            if (allRangesAreNew)
            {
                result.Add("Code has been added since the last build");
                return result;
            }
            var documentWasModified = statementsCoverageInfo.Any(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Outdated);
            var testsTreeOutdated = statementsCoverageInfo.Any(statementInfo => statementInfo.CoverageDetails.Outdated);
            var methodOrCodeWasModified = statementsCoverageInfo.Any(statementInfo => statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Modified
                || statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New);
            if (documentWasModified || methodOrCodeWasModified || testsTreeOutdated)
            {
                // New statements have no previous state, so they are left out of the summary. This
                // list is never empty here, because the all-new case returned earlier.
                var nonNewStatements = statementsCoverageInfo.Where(statementInfo => statementInfo.StatementInfo.RangeStatus != StatementRangeStatus.New).AsList();
                // An outdated document takes precedence over modified or new code, which takes
                // precedence over stale tests. Stale tests alone give "Method has been changed
                // since the last coverage analysis."
                var message = documentWasModified ? "Document" : methodOrCodeWasModified ? "Code" : "Method";
                var additionalMessage = documentWasModified || methodOrCodeWasModified ? "build" : "coverage analysis";
                result.Add(new RichText($"{message} has been changed since the last {additionalMessage}."));
                result.Add(" ");
                result.Add(new RichText("Previous state: ", ourBoldTextStyle).Append(CreateCoverageSummaryText(nonNewStatements)));
            }
            else
            {
                result.Add(CreateCoverageSummaryText(statementsCoverageInfo));
            }
            
            // If no statement has any test, the tooltip stops after the header, with no details
            // and no click hint.
            if (statementsCoverageInfo.All(statementInfo => statementInfo.CoverageDetails.TotalTestsCount == 0))
                return result;
            result.Add(" ");
            // A single statement shows its test counts without a "Statement n" prefix.
            if (statementsCoverageInfo.IsSingle())
            {
                result.Add(CreateCoverageDetailsText(statementsCoverageInfo.Single().CoverageDetails));
            }
            else
            {
                var statementIndex = 0;
                foreach (var statementInfo in statementsCoverageInfo)
                {
                    statementIndex++;
                    // The index is incremented before this check, so statements 1 to 5 are listed,
                    // and the sixth adds "..." and ends the loop.
                    if (statementIndex > MaxStatementsInTooltip)
                    {
                        result.Add("...");
                        break;
                    }
                    var statementLine = new RichText($"Statement {statementIndex} ");
                    if (statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.New)
                    {
                        statementLine.Append("added");
                    }
                    else
                    {
                        // Modified statements still show their old coverage, marked as the
                        // previous state.
                        if (statementInfo.StatementInfo.RangeStatus == StatementRangeStatus.Modified)
                        {
                            statementLine.Append("changed. ").Append("Previous state: ");
                        }
                        if (statementInfo.CoverageDetails.TotalTestsCount > 0)
                        {
                            statementLine.Append("covered: ");
                            statementLine.Append(CreateCoverageDetailsText(statementInfo.CoverageDetails));
                        }
                        else
                        {
                            statementLine.Append("uncovered");
                        }
                    }
                    result.Add(statementLine);
                }
            }
            result.Add(" ");
            result.Add("(click to see the tests)");
            return result;
        }

        private static RichText CreateCoverageSummaryText(IEnumerable<StatementCoverageInfo<IUnitTestsCoverageDetails>> statements)
        {
            var result = new RichText();
            statements = statements.AsList();
            if (statements.IsSingle())
            {
                var statement = statements.Single();
                result.Append("Statement ").Append(statement.CoverageDetails.TotalTestsCount > 0 ? "covered" : "uncovered");
            }
            else
            {
                var coveredStatementsCount = statements.Count(st => st.CoverageDetails.TotalTestsCount > 0);
                var uncoveredStatementsCount = statements.Count(st => st.CoverageDetails.TotalTestsCount == 0);
                // For example, 3 covered and 0 uncovered give "3 statements covered by tests", and
                // 1 covered with 2 uncovered give "3 statements partly covered by tests".
                var word = uncoveredStatementsCount == 0 ? "covered" : coveredStatementsCount == 0 ? "uncovered" : "partly covered";
                result.Append(statements.Count().ToString(), ourBoldTextStyle).Append(" statements ", TextStyle.Default).Append(word);
            }
            result.Append(" by tests");
            return result;
        }

        private static RichText CreateCoverageDetailsText(IUnitTestsCoverageDetails coverageDetails)
        {
            var result = new RichText();
            // Outdated tests are not subtracted. Total 4, failed 1 and outdated 2 give "3 tests
            // passed, 1 test failed, 2 tests outdated".
            var passedTestsCount = coverageDetails.TotalTestsCount - coverageDetails.FailedTestsCount;
            if (passedTestsCount > 0)
            {
                result.Append(CreateTestsCountText(passedTestsCount)).Append(" passed", ourBoldTextStyle);
            }
            if (coverageDetails.FailedTestsCount > 0)
            {
                if (!result.IsEmpty)
                {
                    // A default-style separator is added only when an earlier part exists, so the
                    // text never starts with a comma.
                    result.Append(", ", TextStyle.Default);
                }
                result.Append(CreateTestsCountText(coverageDetails.FailedTestsCount)).Append(" failed", ourBoldTextStyle);
            }
            if (coverageDetails.OutdatedTestsCount > 0)
            {
                if (!result.IsEmpty)
                {
                    result.Append(", ", TextStyle.Default);
                }
                result.Append(CreateTestsCountText(coverageDetails.OutdatedTestsCount)).Append(" outdated", ourBoldTextStyle);
            }
            return result;
        }

        private static RichText CreateTestsCountText(int testsCount)
        {
            // The count is bold and the word is plural unless the count is 1.
            return new RichText(testsCount.ToString(), ourBoldTextStyle).Append($" test{(testsCount == 1 ? "" : "s")}");
        }
    }
}
