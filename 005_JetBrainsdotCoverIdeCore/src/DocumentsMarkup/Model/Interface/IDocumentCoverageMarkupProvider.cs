/*
 * Hands out coverage markup per document; one method may create the markup under the given
 * lifetime, the other only looks it up, and both may return null.
 */
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IDocumentCoverageMarkupProvider
  {
    [CanBeNull]
    IDocumentCoverageMarkup TryGetOrCreateCoverageMarkup(
      IDocument document,
      Lifetime lifetime);

    [CanBeNull]
    IDocumentCoverageMarkup TryGetCoverageMarkup(IDocument document);
  }
}
