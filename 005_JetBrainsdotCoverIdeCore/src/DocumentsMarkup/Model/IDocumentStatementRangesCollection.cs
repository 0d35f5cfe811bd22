/*
 * Holds the statement text ranges of one document, which callers query either by a text span or by
 * a statement id. The collection is disposable and exposes its own lifetime, a read lock, an
 * exact-ranges flag, a check that it is in sync with the document, and a signal raised when ranges
 * change.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementRangesCollection : IDisposable
  {
    Lifetime Lifetime { get; }

    ISync ReadLock { get; }

    bool ExactRanges { get; }

    bool IsSyncWithDocument();

    IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange);

    /// <summary>
    /// Returns the range and a level through out parameters; the bool result tells whether a range
    /// was found for the statement id.
    /// </summary>
    bool TryGetStatementRange(
      StatementId statementId,
      out IStatementTextRange statementTextRange,
      out int level);

    ISignal<StatementRangesChangedEventArgs> StatementRangesChanged { get; }
  }
}
