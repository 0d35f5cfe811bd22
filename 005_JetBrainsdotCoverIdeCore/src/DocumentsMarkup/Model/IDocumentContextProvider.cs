/*
 * Supplies the coverage context for an open document, plus a signal telling listeners that
 * contexts should be read again.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.DocumentModel;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  internal interface IDocumentContextProvider
  {
    DocumentContext TryGetCurrentDocumentContext(IDocument document);

    ISimpleSignal ContextChanged { get; }
  }
}
