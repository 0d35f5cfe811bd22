using System;
using System.Collections.Generic;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  /// <summary>
  /// A statement of a document as the markup shows it: its id and how its range relates to the
  /// coverage analysis.
  /// </summary>
  public class StatementCoverageInfo
  {
    public StatementCoverageInfo(StatementId statementId, StatementRangeStatus rangeStatus, bool isCovered)
    {
      StatementId = statementId;
      RangeStatus = rangeStatus;
      IsCovered = isCovered;
    }

    public StatementId StatementId { get; }
    public StatementRangeStatus RangeStatus { get; }
    public bool IsCovered { get; }
  }

  /// <summary>
  /// A statement with the details of its coverage.
  /// </summary>
  public class StatementCoverageInfo<TDetails>
  {
    public StatementCoverageInfo(StatementCoverageInfo statementInfo, TDetails coverageDetails)
    {
      StatementInfo = statementInfo;
      CoverageDetails = coverageDetails;
    }

    public StatementCoverageInfo StatementInfo { get; }
    public TDetails CoverageDetails { get; }
  }

  /// <summary>
  /// The coverage of the document changed over these ranges; an invalid range means everywhere.
  /// </summary>
  public class CoverageChangedEventArgs : EventArgs
  {
    public CoverageChangedEventArgs(TextRange changedRange)
    {
      ChangedRange = changedRange;
    }

    public TextRange ChangedRange { get; }
  }

  public class CoverageDetailsChangedEventArgs : EventArgs
  {
    public static readonly CoverageDetailsChangedEventArgs AllStatementsChanged = new CoverageDetailsChangedEventArgs(null);

    public CoverageDetailsChangedEventArgs(IReadOnlyCollection<StatementId> changedStatements)
    {
      ChangedStatements = changedStatements;
    }

    /// <summary>
    /// Null when every statement changed.
    /// </summary>
    public IReadOnlyCollection<StatementId> ChangedStatements { get; }
  }
}

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  /// <summary>
  /// The statement ranges of the document changed: those of these statements, or all of them.
  /// </summary>
  public class StatementRangesChangedEventArgs : EventArgs
  {
    public static readonly StatementRangesChangedEventArgs AllStatementsChanged = new StatementRangesChangedEventArgs(null);

    public StatementRangesChangedEventArgs(IReadOnlyCollection<StatementId> changedStatements)
    {
      ChangedStatements = changedStatements;
    }

    /// <summary>
    /// Null when every statement changed.
    /// </summary>
    public IReadOnlyCollection<StatementId> ChangedStatements { get; }

    public override string ToString() => ChangedStatements == null ? "all statements" : string.Join(", ", ChangedStatements);
  }
}
