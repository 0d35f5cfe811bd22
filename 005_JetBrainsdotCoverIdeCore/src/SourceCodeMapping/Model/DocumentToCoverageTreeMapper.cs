/*
 * Finds the coverage tree node that a document offset belongs to by descending through the
 * snapshot's statements for the document's file. At each level it takes the first statement whose
 * converted range holds the offset and then searches that statement's nested statements. The
 * deepest match wins, and its node id is returned.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders;
using JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model
{
  /// <summary>
  /// The coverage tree node of the innermost statement of the snapshot at an offset of a document.
  /// </summary>
  [SolutionComponent]
  internal class DocumentToCoverageTreeMapper : IDocumentToCoverageTreeMapper
  {
    private readonly DocumentManager myDocumentManager;

    public DocumentToCoverageTreeMapper(DocumentManager documentManager)
    {
      myDocumentManager = documentManager;
    }

    public bool TryGetCoverageNodeIdByDocumentOffset(DocumentOffset documentOffset, ILightContainer snapshotContainer, out CoverageNodeId coverageNodeId)
    {
      coverageNodeId = null;
      var file = myDocumentManager.TryGetProjectFile(documentOffset.Document)?.Location;
      // A document that is not backed by a project file has no path for looking up the snapshot's
      // statements.
      if (file == null)
        return false;
      var lines = documentOffset.Document.GetDocumentLinesInfo();
      var statements = snapshotContainer.GetComponent<IDocumentStatementsProvider>().GetStatements(file.FullPath);
      DocumentStatement Innermost(IEnumerable<DocumentStatement> candidates)
      {
        var found = candidates.FirstOrDefault(statement =>
        {
          var range = statement.Range.ConvertToDocumentTextRange(lines);
          // Ranges are half-open, so an offset exactly at EndOffset does not belong to this
          // statement.
          return range.StartOffset <= documentOffset.Offset && documentOffset.Offset < range.EndOffset;
        });
        // When no nested statement holds the offset, the outer one is kept. Example: with A at 10
        // to 30 and nested B at 11 to 15, offset 12 gives B and offset 20 gives A.
        return found == null ? null : Innermost(found.Nested) ?? found;
      }
      coverageNodeId = Innermost(statements)?.NodeId;
      // Also false when the innermost statement carries no node id.
      return coverageNodeId != null;
    }
  }
}
