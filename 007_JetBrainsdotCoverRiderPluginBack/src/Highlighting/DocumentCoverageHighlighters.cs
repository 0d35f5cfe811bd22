/*
 * Attaches coverage highlighters to each markup adapter for as long as a workspace is active and
 * has a snapshot. For each adapter and snapshot, Highlight builds the document's statement ranges
 * and the snapshot's coverage details in parallel. AddHighlighters then runs on the guarded main
 * thread and adds one background highlighter per statement and one marker per line. The
 * highlighters and the details are tied to the snapshot lifetime, so they go away when the
 * adapter, the active workspace or the snapshot changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.Highlighting;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting
{
  /// <summary>
  /// Shows the active snapshot's coverage in each document opened in the front end: a background per statement and a marker per line,
  /// until the document closes or the snapshot changes.
  /// </summary>
  [SolutionComponent]
  internal class DocumentCoverageHighlighters
  {
    private readonly DocumentManager myDocumentManager;
    private readonly IDocumentStatementRangesBuilder myStatementRangesBuilder;
    private readonly IDocumentStatementsCoverageInfoBuilder myCoverageInfoBuilder;
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly ISimpleCoverageMarkerTooltipBuilder mySimpleTooltipBuilder;
    private readonly IUnitTestsCoverageMarkerTooltipBuilder myUnitTestsTooltipBuilder;
    private readonly IShellLocks myShellLocks;

    public DocumentCoverageHighlighters(Lifetime lifetime, RiderMarkupHost riderMarkupHost, IActiveWorkspaceTracker activeWorkspaceTracker, DocumentManager documentManager,
      IDocumentStatementRangesBuilder statementRangesBuilder, IDocumentStatementsCoverageInfoBuilder coverageInfoBuilder, IHighlightingAttributeRegistry highlightingAttributeRegistry,
      ISimpleCoverageMarkerTooltipBuilder simpleTooltipBuilder, IUnitTestsCoverageMarkerTooltipBuilder unitTestsTooltipBuilder, IShellLocks shellLocks)
    {
      myDocumentManager = documentManager;
      myStatementRangesBuilder = statementRangesBuilder;
      myCoverageInfoBuilder = coverageInfoBuilder;
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      mySimpleTooltipBuilder = simpleTooltipBuilder;
      myUnitTestsTooltipBuilder = unitTestsTooltipBuilder;
      myShellLocks = shellLocks;

      // Each nested WhenNotNull ends its inner lifetime when its value changes or becomes null. So
      // the snapshot lifetime closes whenever the adapter is dropped, the active workspace changes
      // or the snapshot changes. Highlight runs at once if the shell is not guarded and is queued
      // otherwise.
      riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
        activeWorkspaceTracker.ActiveWorkspace.WhenNotNull(adapterLifetime, (workspaceLifetime, workspace) =>
          workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (snapshotLifetime, snapshot) =>
            shellLocks.ExecuteOrQueueWhenNotGuarded(snapshotLifetime, "DocumentCoverageHighlighters.Highlight", () => Highlight(snapshotLifetime, adapter, snapshot)))));
    }

    private void Highlight(Lifetime lifetime, IRiderMarkupModelAdapter adapter, ILightContainer snapshot)
    {
      // Documents that are not project files get no coverage.
      var path = myDocumentManager.TryGetProjectFile(adapter.Document)?.Location;
      if (path == null)
        return;
      var ranges = myStatementRangesBuilder.BuildStatementRangesAsync(lifetime, adapter.Document, path, snapshot);
      var details = myCoverageInfoBuilder.BuildCoverageInfoAsync(lifetime, path, snapshot);
      // The continuation runs only if both tasks ran to completion; a fault or a cancellation
      // leaves the document without highlighters. It runs on the shell's guarded main-thread
      // scheduler.
      Task.WhenAll(ranges, details).ContinueWith(_ => AddHighlighters(lifetime, adapter, ranges.Result, details.Result), CancellationToken.None,
        TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    private void AddHighlighters(Lifetime lifetime, IRiderMarkupModelAdapter adapter, IDocumentStatementRangesCollection ranges, IStatementsCoverageDetailsCollection details)
    {
      // The details collection is disposed when the snapshot lifetime ends.
      lifetime.OnTermination(details);
      var document = adapter.Document;
      var text = document.GetText();
      List<(IStatementTextRange Range, int Level, IStatementCoverageDetails Details)> statements;
      // The ranges are read under their read lock. The range of the whole document is requested,
      // nesting is flattened, and statements without coverage details are dropped.
      using (ranges.ReadLock.Using())
        statements = Flatten(ranges.GetStatementRangesOver(new TextRange(0, text.Length)), 0)
          .Select(statement => (statement.Range, statement.Level, Details: details.GetCoverageDetails(statement.Range.StatementId)))
          .Where(statement => statement.Details != null).ToList();

      // Each added highlighter is removed from the adapter when the lifetime ends, so coverage
      // does not outlive its snapshot.
      void Add(IHighlighter highlighter)
      {
        var id = adapter.AddHighlighter(highlighter);
        lifetime.OnTermination(() => adapter.RemoveHighlighter(id));
      }

      // Nesting depth becomes the layer, so a nested statement's background sits one layer above
      // its parent's.
      foreach (var statement in statements)
        Add(new RiderCoverageBackgroundHighlighter(myHighlightingAttributeRegistry, new RangeMarker(lifetime, document, statement.Range.TextRange))
          {AttributeId = statement.Details.IsCovered ? HighlighterIds.CoveredCode : HighlighterIds.UncoveredCode, Layer = statement.Level});
      // Statements are grouped by the offset where the line of their start begins, which is the
      // last newline before the start plus one. In "ab\ncd" a statement at offset 3 gets key 3,
      // and one at offset 1 gets -1 + 1 = 0.
      foreach (var line in statements.GroupBy(statement => text.AsSpan(0, statement.Range.TextRange.StartOffset).LastIndexOf('\n') + 1))
      {
        var lineStatements = line.ToList();
        // The marker runs from the line start to the furthest end among that line's statements, so
        // it can reach past the line for a statement that spans several lines. It shows as covered
        // only when every statement on the line is covered. The tooltip is built lazily from that
        // line's statements.
        Add(new RiderCoverageLineMarkerHighlighter(myHighlightingAttributeRegistry,
          new RangeMarker(lifetime, document, new TextRange(line.Key, lineStatements.Max(statement => statement.Range.TextRange.EndOffset))),
          lineStatements.All(statement => statement.Details.IsCovered) ? HighlighterIds.CoveredMarker : HighlighterIds.UncoveredMarker,
          lineStatements.Select(statement => statement.Details), () => BuildTooltip(lineStatements)));
      }
    }

    /// <summary>
    /// Pre-order: each range comes before its nested ones, which get one level more, and a null
    /// nested list counts as empty. A statement A holding B gives (A,0), (B,1).
    /// </summary>
    private static IEnumerable<(IStatementTextRange Range, int Level)> Flatten(IEnumerable<IStatementTextRange> ranges, int level) =>
      ranges.SelectMany(range => new[] {(range, level)}.Concat(Flatten(range.NestedStatements ?? Enumerable.Empty<IStatementTextRange>(), level + 1)));

    private RichTextBlock BuildTooltip(IList<(IStatementTextRange Range, int Level, IStatementCoverageDetails Details)> statements)
    {
      // The unit-test tooltip is used only when every statement has unit-test details; a range
      // that is no longer valid is reported as Modified.
      if (statements.All(statement => statement.Details is IUnitTestsCoverageDetails))
        return myUnitTestsTooltipBuilder.BuildTooltip(statements.Select(statement => new StatementCoverageInfo<IUnitTestsCoverageDetails>(
          new StatementCoverageInfo(statement.Range.StatementId, statement.Range.IsValid ? StatementRangeStatus.Normal : StatementRangeStatus.Modified, statement.Details.IsCovered),
          (IUnitTestsCoverageDetails) statement.Details)));
      // Otherwise the simple tooltip gets the covered count, the uncovered count and whether every
      // range is still valid.
      return mySimpleTooltipBuilder.BuildTooltip(statements.Count(statement => statement.Details.IsCovered), statements.Count(statement => !statement.Details.IsCovered),
        statements.All(statement => statement.Range.IsValid));
    }
  }
}
