/*
 * Tries to find the coverage tree node id for a document offset within a given snapshot container
 * and reports success through its bool result.
 */
using JetBrains.DocumentModel;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Interface
{
  public interface IDocumentToCoverageTreeMapper
  {
    bool TryGetCoverageNodeIdByDocumentOffset(
      DocumentOffset documentOffset,
      ILightContainer snapshotContainer,
      out CoverageNodeId coverageNodeId);
  }
}
