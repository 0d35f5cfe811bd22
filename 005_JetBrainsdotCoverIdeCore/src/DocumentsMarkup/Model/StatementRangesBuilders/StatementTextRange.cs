/*
 * Mutable statement range holding a text range, a statement id, a validity flag and an optional
 * observable list of nested ranges tied to the range's own lifetime. The updater edits it in place
 * through the extend, shift and invalidate methods. Dispose ends the lifetime that the nested list
 * lives in.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  public class StatementTextRange : IStatementTextRange
  {
    public TextRange TextRange { get; private set; }
    public StatementId StatementId { get; }
    public bool IsValid { get; private set; }
    [CanBeNull] public ListEvents<StatementTextRange> NestedStatements { get; }
    IEnumerable<IStatementTextRange> IStatementTextRange.NestedStatements => NestedStatements;

    /// <summary>
    /// Owns the lifetime of NestedStatements and is ended by Dispose.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;

    public StatementTextRange(TextRange textRange, StatementId statementId, bool isValid, IList<StatementTextRange> nestedStatements)
    {
      myLifetimeDefinition = Lifetime.Define();
      TextRange = textRange;
      StatementId = statementId;
      IsValid = isValid;
      // A null list stays null, meaning no nested statements, rather than becoming an empty list.
      NestedStatements = nestedStatements == null ? null : new ListEvents<StatementTextRange>(myLifetimeDefinition.Lifetime,
        $"{nameof(StatementTextRange)}.NestedStatements", nestedStatements);
    }

    /// <summary>
    /// Moves only this range's end by delta, so a negative delta shrinks it. Nested ranges stay
    /// where they are.
    /// </summary>
    public void ExtendRight(int delta)
    {
      TextRange = TextRange.ExtendRight(delta);
    }

    public void ExtendLeft(int delta)
    {
      TextRange = TextRange.ExtendLeft(delta);
    }

    /// <summary>
    /// Moves this range and, recursively, every nested range by delta, because text before all of
    /// them changed length.
    /// </summary>
    public void Shift(int delta)
    {
      TextRange = TextRange.Shift(delta);
      if (NestedStatements.IsNullOrEmpty())
        return;

      foreach (var statementTextRange in NestedStatements)
      {
        statementTextRange.Shift(delta);
      }
    }

    /// <summary>
    /// Marks this range and every descendant invalid.
    /// </summary>
    public void Invalidate()
    {
      IsValid = false;
      if (NestedStatements.IsNullOrEmpty())
        return;

      foreach (var statementTextRange in NestedStatements)
      {
        statementTextRange.Invalidate();
      }
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    public override string ToString()
    {
      // Nested entries are concatenated with no separator.
      var nestedString = NestedStatements.IsNullOrEmpty()
        ? ""
        : NestedStatements.Select(s => s.ToString()).Join("");
      return $"({TextRange}, Id: {StatementId}, IsValid: {IsValid}, Nested: {nestedString})";
    }
  }
}
