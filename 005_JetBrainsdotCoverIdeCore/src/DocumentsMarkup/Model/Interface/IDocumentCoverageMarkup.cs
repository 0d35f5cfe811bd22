/*
 * Exposes a document's coverage markup as text spans paired with statement coverage info, looked
 * up by span or by statement id. The id lookup returns a sequence, so one statement may yield
 * several spans; a sync check and a change signal are also exposed.
 */
using System;
using System.Collections.Generic;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IDocumentCoverageMarkup : IDisposable
  {
    IEnumerable<Pair<TextRange, StatementCoverageInfo>> GetCoverageOver(TextRange textRange);

    IEnumerable<Pair<TextRange, StatementCoverageInfo>> TryGetStatementCoverage(
      StatementId statementId);

    bool IsSyncWithDocument();

    ISignal<CoverageChangedEventArgs> CoverageChanged { get; }
  }
}
