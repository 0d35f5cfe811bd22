/*
 * Maps statement ids to coverage details for one document and exposes its own lifetime and a
 * signal for detail changes; it is disposable and keyed by the same StatementId as the ranges
 * collection.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IStatementsCoverageDetailsCollection : IDisposable
  {
    Lifetime Lifetime { get; }

    IStatementCoverageDetails GetCoverageDetails(StatementId statementId);

    ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }
  }
}
