/*
 * Builds a covered or not-covered lookup for every statement of one document from a coverage
 * snapshot, on a free-threaded task. The statements come from the snapshot's statements provider,
 * keyed by the document's full path. They are flattened together with all their nested statements
 * and stored in a dictionary by id. The returned collection answers GetCoverageDetails from that
 * dictionary. It owns a lifetime that Dispose terminates and that also bounds its change signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.Simple
{
  /// <summary>
  /// Whether each statement of the document was covered, as the snapshot says.
  /// </summary>
  public class SimpleCoverageInfoBuilder : IDocumentStatementsCoverageInfoBuilder
  {
    private readonly IShellLocks myShellLocks;

    public SimpleCoverageInfoBuilder(ILogger logger, IShellLocks shellLocks)
    {
      myShellLocks = shellLocks;
    }

    public virtual Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime, FileSystemPath documentFilePath, ILightContainer coverageSnapshotContainer)
    {
      // The task is started under the caller's lifetime and is scheduled free-threaded.
      return myShellLocks.Tasks.StartNew<IStatementsCoverageDetailsCollection>(lifetime, Scheduling.FreeThreaded, () =>
      {
        var statements = coverageSnapshotContainer.GetComponent<IDocumentStatementsProvider>().GetStatements(documentFilePath.FullPath);
        // Statement ids must be unique over all nesting levels, because ToDictionary throws on a
        // repeated key.
        return new SimpleCoverageDetailsCollection(Flatten(statements).ToDictionary(statement => statement.Id, statement => statement.IsCovered));
      });
    }

    /// <summary>
    /// Depth-first, with each statement before its nested ones. Example: A with nested B, where B
    /// has nested C, followed by D yields A, B, C, D.
    /// </summary>
    private static IEnumerable<DocumentStatement> Flatten(IEnumerable<DocumentStatement> statements) =>
      statements.SelectMany(statement => new[] {statement}.Concat(Flatten(statement.Nested)));

    private class SimpleCoverageDetailsCollection : IStatementsCoverageDetailsCollection
    {
      private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
      private readonly IDictionary<StatementId, bool> myCovered;

      public SimpleCoverageDetailsCollection(IDictionary<StatementId, bool> covered)
      {
        myCovered = covered;
        CoverageDetailsChanged = new Signal<CoverageDetailsChangedEventArgs>(myLifetime.Lifetime, "SimpleCoverageDetailsCollection.CoverageDetailsChanged");
      }

      public Lifetime Lifetime => myLifetime.Lifetime;

      public IStatementCoverageDetails GetCoverageDetails(StatementId statementId) =>
        myCovered.TryGetValue(statementId, out var covered) ? new Details(covered) : null;

      public ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }

      public void Dispose() => myLifetime.Terminate();

      private class Details : IStatementCoverageDetails
      {
        public Details(bool isCovered) => IsCovered = isCovered;
        public bool IsCovered { get; }
      }
    }
  }
}
