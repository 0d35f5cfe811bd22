/*
 * Walks a statement range tree depth first and calls the handler with each range and its depth,
 * the starting range being depth 0. By default a parent is handled before its children. With
 * childrenFirst the children come first, which RemoveRanges uses to dispose nested ranges before
 * their parent.
 */
using System;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal static class StatementTextRangeExtensions
  {
    public static void Traverse(this IStatementTextRange range, Action<IStatementTextRange, int> handleWithLevel, bool childrenFirst = false)
    {
      TraverseRec(range, 0, childrenFirst, handleWithLevel);
    }

    private static void TraverseRec(IStatementTextRange range, int level, bool childrenFirst, Action<IStatementTextRange, int> handleWithLevel)
    {
      if (!childrenFirst)
        handleWithLevel(range, level);
      if (range.NestedStatements != null)
      {
        foreach (var nestedStatement in range.NestedStatements)
        {
          TraverseRec(nestedStatement, level + 1, childrenFirst, handleWithLevel);
        }
      }
      if (childrenFirst)
        handleWithLevel(range, level);
    }
  }
}
