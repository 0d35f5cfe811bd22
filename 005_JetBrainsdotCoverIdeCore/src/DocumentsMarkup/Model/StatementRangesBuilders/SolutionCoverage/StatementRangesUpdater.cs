/*
 * Adjusts a sorted list of statement ranges, and recursively their nested lists, after one edit
 * that replaced changedTextRange with newRangeLength characters. It also collects the ids of
 * statements whose ranges were touched. Binary search finds the first and last ranges the edit
 * reaches. Ranges after the edit are shifted, and ranges it covers are removed, resized or merged.
 * Inserted text outside any statement becomes a new synthetic range. Adjacent synthetic ranges are
 * then merged into one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal static class StatementRangesUpdater
  {
    public static void UpdateStatementRangesList(
      IList<StatementTextRange> sortedStatementRangesList,
      TextRange changedTextRange,
      int newRangeLength,
      bool newTextIsEmpty,
      Func<int> getNextSyntheticStatementIndex,
      ISet<StatementId> affectedStatements)
    {
      if (sortedStatementRangesList.Count == 0)
        return;

      // Net change in length. For example, replacing 3 characters with 5 gives +2, and deleting 4
      // gives -4.
      var lengthDelta = newRangeLength - changedTextRange.Length;

      var firstRangeResult = FindRange(sortedStatementRangesList, changedTextRange.StartOffset);
      var firstRangeIndex = firstRangeResult.NearestIndexNotBelowTargetOrCount;

      // No range ends after the edit's start, so the edit lies after the last statement. Inserted
      // text becomes a synthetic range from start to start + newRangeLength, exactly the new text.
      // A deletion there changes nothing.
      if (firstRangeIndex == sortedStatementRangesList.Count)
      {
        // insertion after last statement
        if (!newTextIsEmpty)
        {
          var statementId = new StatementId(null, getNextSyntheticStatementIndex());
          var range = new TextRange(changedTextRange.StartOffset, changedTextRange.EndOffset + lengthDelta);
          var statementTextRange = new StatementTextRange(range, statementId, false, null);
          if (sortedStatementRangesList.Count > 0)
            sortedStatementRangesList.Last().Traverse((nestedRange, _) => { affectedStatements.Add(nestedRange.StatementId); });

          sortedStatementRangesList.Add(statementTextRange);
          TryStickSyntheticRanges(sortedStatementRangesList, sortedStatementRangesList.Count - 2, affectedStatements);
        }

        return;
      }

      var lastRangeResult = FindRange(sortedStatementRangesList, changedTextRange.EndOffset);
      // Last range that starts before the edit's end, or -1. Every range after it starts at or
      // after the edit's end, so the loop below only moves it by lengthDelta.
      var lastRangeIndex = lastRangeResult.NearestIndexNotAboveTargetOrMinus1;

      // False when the edit lies in a gap, in which case lastRangeIndex is firstRangeIndex - 1.
      // Example: ranges [0,5),[8,12) with an insertion at 8 give first 1 and last 0. A range that
      // begins exactly at the edit point does not count as containing it.
      var changeOverlapsStatements = firstRangeIndex <= lastRangeIndex;

      // shift other statements
      for (var index = lastRangeIndex + 1; index < sortedStatementRangesList.Count; ++index)
        sortedStatementRangesList[index].Shift(lengthDelta);

      if (newTextIsEmpty)
      {
        // A deletion in a gap moves no boundary beyond the shift already applied. The neighbouring
        // ranges on both sides and all their nested ranges are still reported as affected.
        if (!changeOverlapsStatements)
        {
          // deletion between statements
          sortedStatementRangesList[firstRangeIndex].Traverse((nestedRange, _) =>
          {
            affectedStatements.Add(nestedRange.StatementId);
          });
          if (lastRangeIndex >= 0)
            sortedStatementRangesList[lastRangeIndex].Traverse((nestedRange, _) =>
            {
              affectedStatements.Add(nestedRange.StatementId);
            });
          return;
        }

        // deletion of the whole range (or several ranges) -> remove statement range (or ranges)
        if (changedTextRange.StartOffset <= sortedStatementRangesList[firstRangeIndex].TextRange.StartOffset &&
            changedTextRange.EndOffset >= sortedStatementRangesList[lastRangeIndex].TextRange.EndOffset)
        {
          // The deletion swallows every range from first to last whole, so they are removed and
          // disposed. The ranges now on either side of the hole merge if both are synthetic. A
          // partial deletion falls through to the branches below.
          RemoveRanges(sortedStatementRangesList, firstRangeIndex, lastRangeIndex, affectedStatements);
          TryStickSyntheticRanges(sortedStatementRangesList, firstRangeIndex - 1, affectedStatements);
          return;
        }
      }

      // Example: range [10,20) with [12,14) replaced by 5 characters gives delta +3, and the range
      // becomes [10,23). Its nested list then receives the same edit, because nested offsets are
      // absolute too.
      if ((firstRangeIndex == lastRangeIndex) &&
          (sortedStatementRangesList[firstRangeIndex].TextRange.StartOffset <= changedTextRange.StartOffset) &&
          (sortedStatementRangesList[firstRangeIndex].TextRange.EndOffset >= changedTextRange.EndOffset))
      {
        // change inside statement -> resize statement range
        sortedStatementRangesList[firstRangeIndex].ExtendRight(lengthDelta);
        sortedStatementRangesList[firstRangeIndex].Invalidate();
        affectedStatements.Add(sortedStatementRangesList[firstRangeIndex].StatementId);
        if (!sortedStatementRangesList[firstRangeIndex].NestedStatements.IsNullOrEmpty())
          UpdateStatementRangesList(sortedStatementRangesList[firstRangeIndex].NestedStatements, changedTextRange, newRangeLength, newTextIsEmpty, getNextSyntheticStatementIndex, affectedStatements);
        return;
      }

      StatementTextRange statementTextRangeToInsert;
      if (!changeOverlapsStatements)
      {
        // insertion between statements -> new synthetic statement range
        var range = new TextRange(changedTextRange.StartOffset, changedTextRange.EndOffset + lengthDelta);
        // The synthetic range spans exactly the inserted text and starts invalid, with no nested
        // statements.
        statementTextRangeToInsert = new StatementTextRange(range,
          new StatementId(null, getNextSyntheticStatementIndex()), false, null);
        sortedStatementRangesList[firstRangeIndex].Traverse((nestedRange, _) =>
        {
          affectedStatements.Add(nestedRange.StatementId);
        });
        if (lastRangeIndex >= 0)
          sortedStatementRangesList[lastRangeIndex].Traverse((nestedRange, _) =>
          {
            affectedStatements.Add(nestedRange.StatementId);
          });
      }
      else
      {
        // change overlapping statements -> merge them into one range
        var changeStartsInFirstStatement =
          changedTextRange.StartOffset >= sortedStatementRangesList[firstRangeIndex].TextRange.StartOffset;
        // The merged range keeps the first statement's id only when the edit starts at or inside
        // that statement. An edit that starts in the gap before it gets a new synthetic id.
        var statementId = changeStartsInFirstStatement
          ? sortedStatementRangesList[firstRangeIndex].StatementId
          : new StatementId(null, getNextSyntheticStatementIndex());
        var startOffset = Math.Min(changedTextRange.StartOffset,
          sortedStatementRangesList[firstRangeIndex].TextRange.StartOffset);
        // Example: ranges [0,5),[8,12) with [3,10) replaced by 2 characters (delta -5) keep the
        // first id and give [0, max(10,12) - 5) = [0,7). That covers the kept [0,3), the new [3,5)
        // and the shifted tail [5,7).
        var endOffset = Math.Max(changedTextRange.EndOffset,
          sortedStatementRangesList[lastRangeIndex].TextRange.EndOffset) + lengthDelta;
        var range = new TextRange(startOffset, endOffset);

        statementTextRangeToInsert = new StatementTextRange(range, statementId, false, null);
        // The replaced ranges are reported and disposed. The merged range has no nested statements
        // and starts invalid.
        RemoveRanges(sortedStatementRangesList, firstRangeIndex, lastRangeIndex, affectedStatements);
      }

      // Both branches insert at firstRangeIndex, the slot of the first removed range or of the
      // range just after the gap.
      sortedStatementRangesList.Insert(firstRangeIndex, statementTextRangeToInsert);
      // The merge with the left neighbour runs first. If it happens, the inserted range now sits
      // at firstRangeIndex - 1, so the right-hand merge must start there. Example: synthetic [5,8)
      // followed by a new synthetic [8,11) becomes [5,11).
      var stuckToPreviousRange =
        TryStickSyntheticRanges(sortedStatementRangesList, firstRangeIndex - 1, affectedStatements);
      TryStickSyntheticRanges(sortedStatementRangesList,
        stuckToPreviousRange ? firstRangeIndex - 1 : firstRangeIndex, affectedStatements);
    }

    private static BinarySearchResult<StatementTextRange> FindRange(IList<StatementTextRange> sortedStatementRangesList, int position)
    {
      return sortedStatementRangesList.BinarySearchEx(statementRange =>
      {
        // Uses the same ordering as the document query search: -1 when the range ends at or before
        // the position, 0 when the position is strictly inside, and 1 when the range starts at or
        // after it.
        if (statementRange.TextRange.EndOffset <= position)
          return -1;
        if (statementRange.TextRange.StartOffset < position)
          return 0;
        return 1;
      });
    }

    /// <summary>
    /// Walks from to down to from, so each RemoveAt leaves the indices still to visit unchanged.
    /// Every range and its nested ranges are reported before removal. After removal the tree is
    /// disposed children first, and each Dispose ends that range's lifetime and with it its nested
    /// list.
    /// </summary>
    private static void RemoveRanges(IList<StatementTextRange> sortedStatementRangesList, int from, int to, ICollection<StatementId> affectedStatements)
    {
      for (var index = to; index >= from; --index)
      {
        var rangeToDispose = sortedStatementRangesList[index];
        rangeToDispose.Traverse((range, level) =>
        {
          affectedStatements.Add(range.StatementId);
        });

        sortedStatementRangesList.RemoveAt(index);
        rangeToDispose.Traverse((range, level) =>
        {
          range.Dispose();
        }, true);
      }
    }

    /// <summary>
    /// Merges the ranges at stickPoint and stickPoint + 1 when both ids are synthetic. The left
    /// range grows to the right one's end, absorbing any gap between them, and the right one is
    /// removed and disposed. A stick point of -1 or the last index returns false.
    /// </summary>
    private static bool TryStickSyntheticRanges(IList<StatementTextRange> sortedStatementRangesList, int stickPoint,
      ICollection<StatementId> affectedStatements)
    {
      if (stickPoint < 0 || stickPoint >= sortedStatementRangesList.Count - 1)
        return false;

      if (!sortedStatementRangesList[stickPoint].StatementId.IsSynthetic() ||
          !sortedStatementRangesList[stickPoint + 1].StatementId.IsSynthetic())
        return false;

      affectedStatements.Add(sortedStatementRangesList[stickPoint].StatementId);
      affectedStatements.Add(sortedStatementRangesList[stickPoint + 1].StatementId);

      sortedStatementRangesList[stickPoint].ExtendRight(
        sortedStatementRangesList[stickPoint + 1].TextRange.EndOffset - sortedStatementRangesList[stickPoint].TextRange.EndOffset);
      var removedRange = sortedStatementRangesList[stickPoint + 1];
      sortedStatementRangesList.RemoveAt(stickPoint + 1);
      removedRange.Dispose();

      return true;
    }
  }
}
