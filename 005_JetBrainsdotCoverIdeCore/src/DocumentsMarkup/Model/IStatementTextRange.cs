/*
 * Describes one statement's span in the document text. It carries a statement id that is never
 * null, a validity flag, and nested statements that may be null, so callers must check before
 * iterating; each range is disposable.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IStatementTextRange : IDisposable
  {
    TextRange TextRange { get; }

    [NotNull]
    StatementId StatementId { get; }

    bool IsValid { get; }

    [CanBeNull]
    IEnumerable<IStatementTextRange> NestedStatements { get; }
  }
}
