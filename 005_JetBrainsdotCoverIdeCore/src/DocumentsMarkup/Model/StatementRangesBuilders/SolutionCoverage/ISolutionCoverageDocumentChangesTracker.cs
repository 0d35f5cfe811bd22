/*
 * Records document changes for solution coverage once StartTracking is called under a lifetime,
 * with IsTracking holding the tracking state and DocumentChanged naming each changed document.
 * Changes are queried relative to a modification stamp, and saved states can be looked up by
 * checksum or as the last save. ForgetOldChanges takes the same shape of document and
 * history-length pairs that GetChangesHistoryLengthBeforeLastSave returns.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  public interface ISolutionCoverageDocumentChangesTracker
  {
    IProperty<bool> IsTracking { get; }

    void StartTracking(JetBrains.Lifetimes.Lifetime trackingLifetime);

    ISignal<IDocument> DocumentChanged { get; }

    bool HasChanges(IDocument document, int fromModificationStamp);

    IReadOnlyList<DocumentChangeInfo> GetChanges(IDocument document, int fromModificationStamp);

    /// <summary>
    /// The modification stamp is nullable, so a matching state may come back without a stamp.
    /// </summary>
    bool TryGetDocumentInfoByChecksum(
      IDocument document,
      DocumentChecksum checksum,
      out int? modificationStamp,
      out DocumentLineInfo[] linesInfo);

    bool TryGetLastSavedState(
      IDocument document,
      out int? modificationStamp,
      out DocumentLineInfo[] linesInfo);

    IEnumerable<Pair<IDocument, int>> GetChangesHistoryLengthBeforeLastSave();

    void ForgetOldChanges(
      IEnumerable<Pair<IDocument, int>> changesHistoryLengthToForget);
  }
}
