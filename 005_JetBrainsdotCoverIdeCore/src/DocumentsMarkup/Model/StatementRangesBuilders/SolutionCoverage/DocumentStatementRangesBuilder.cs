/*
 * Turns the snapshot's statements for a document into text ranges in the current document and
 * keeps them in step with later edits. On a pool thread, each statement range is converted using
 * the document's line info, invalid ranges are dropped, and each level is sorted by start offset.
 * The result goes to a collection that follows document changes for its own lifetime. Each change
 * updates the sorted list under the write lock and then raises a ranges-changed signal that names
 * the statements the update touched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  /// <summary>
  /// The statement ranges of a document from the snapshot's PDB ranges, following the edits of the
  /// document from then on.
  /// </summary>
  [SolutionComponent]
  internal class DocumentStatementRangesBuilder : IDocumentStatementRangesBuilder
  {
    public Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(Lifetime lifetime, IDocument document, FileSystemPath documentFilePath,
      ILightContainer coverageSnapshotContainer)
    {
      return Task.Run<IDocumentStatementRangesCollection>(() =>
      {
        var lines = document.GetDocumentLinesInfo();
        var statements = coverageSnapshotContainer.GetComponent<IDocumentStatementsProvider>().GetStatements(documentFilePath.FullPath);
        var collection = new EditTrackingStatementRangesCollection(document, ToRanges(statements, lines), true);
        // Ending the caller's lifetime disposes the collection.
        lifetime.OnTermination(collection.Dispose);
        return collection;
      });
    }

    /// <summary>
    /// Recurses into nested statements and leaves null for a statement that has none. A statement
    /// whose converted range is invalid is dropped together with all its nested ranges.
    /// </summary>
    private static List<StatementTextRange> ToRanges(IEnumerable<DocumentStatement> statements, DocumentLineInfo[] lines) =>
      statements.Select(statement => new StatementTextRange(statement.Range.ConvertToDocumentTextRange(lines), statement.Id, true,
          statement.Nested.Count == 0 ? null : ToRanges(statement.Nested, lines)))
        .Where(range => range.TextRange.IsValid).OrderBy(range => range.TextRange.StartOffset).ToList();

    private class EditTrackingStatementRangesCollection : DocumentStatementRangesCollection
    {
      /// <summary>
      /// Source of ids for statements the updater synthesizes. Each call of the delegate passed
      /// below returns the next number, starting at 1.
      /// </summary>
      private int myLastSyntheticIndex;

      public EditTrackingStatementRangesCollection(IDocument document, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
        : base(sortedStatementRanges, exactRanges)
      {
        document.Changed.Advise(Lifetime, OnDocumentChanged);
      }

      private void OnDocumentChanged(DocumentChange change)
      {
        var affectedStatements = new HashSet<StatementId>();
        using (Lock.WriteLock.Using())
        {
          // The replaced span runs from StartOffset to StartOffset + OldLength. Example: replacing
          // 5 characters at offset 10 with 2 gives the range 10 to 15 and a new length of 2. An
          // empty new text marks the edit as a deletion.
          StatementRangesUpdater.UpdateStatementRangesList(SortedStatementRangesList, new TextRange(change.StartOffset, change.StartOffset + change.OldLength),
            change.NewText.Length, change.NewText.Length == 0, () => ++myLastSyntheticIndex, affectedStatements);
        }
        // Raised after the write lock has been released.
        RaiseStatementRangesChangedSignal(new StatementRangesChangedEventArgs(affectedStatements));
      }
    }
  }
}
