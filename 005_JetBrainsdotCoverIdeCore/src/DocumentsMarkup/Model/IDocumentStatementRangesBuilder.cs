/*
 * Builds the statement ranges of one open document from a coverage snapshot container,
 * asynchronously and under the given lifetime, also taking the document's file path.
 */
using System.Threading.Tasks;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
  public interface IDocumentStatementRangesBuilder
  {
    Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(
      Lifetime lifetime,
      IDocument document,
      FileSystemPath documentFilePath,
      ILightContainer coverageSnapshotContainer);
  }
}
