/*
 * Maps each covered statement to the tests that covered it, paired with their sessions, and builds
 * this once from the coverage info passed to the constructor. Each test id is resolved to a test
 * element by persistent id and to a session by name. Tests whose element is gone are dropped,
 * while a missing session leaves null in the pair. GetCoverageDetails wraps a statement's list in
 * a Details object that counts failed and outdated tests from the result manager at that moment.
 * Dispose terminates the owned lifetime, which bounds the change signal.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  /// <summary>
  /// For each statement, the tests that covered it, with how many of them failed or are outdated
  /// now.
  /// </summary>
  internal class UnitTestsCoverageDetailsCollection : IStatementsCoverageDetailsCollection
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly Dictionary<StatementId, List<Pair<IUnitTestElement, IUnitTestSession>>> myCoveringTests = new Dictionary<StatementId, List<Pair<IUnitTestElement, IUnitTestSession>>>();
    private readonly IUnitTestResultManager myResultManager;

    public UnitTestsCoverageDetailsCollection(IEnumerable<TestCoverageInfo> testsCoverageInfo, IUnitTestSessionRepository sessionRepository,
      IUnitTestElementManager elementManager, IUnitTestResultManager resultManager, IShellLocks shellLocks)
    {
      myResultManager = resultManager;
      CoverageDetailsChanged = new Signal<CoverageDetailsChangedEventArgs>(myLifetime.Lifetime, "UnitTestsCoverageDetailsCollection.CoverageDetailsChanged");
      // Only the concrete repository exposes its sessions. Any other implementation gives an empty
      // list, and then every session in the pairs is null.
      var sessions = (sessionRepository as UnitTestSessionRepository)?.Sessions ?? new List<IUnitTestSession>();
      foreach (var testCoverage in testsCoverageInfo)
      {
        var element = elementManager.GetElementsByPersistentIds(new[] {testCoverage.TestId.PersistentElementId}).FirstOrDefault();
        // A test whose element can't be found contributes to no statement at all.
        if (element == null)
          continue;
        // The first session whose name equals the stored session id, or null when none does.
        var session = sessions.FirstOrDefault(s => s.Name.Value == testCoverage.TestId.SessionId);
        foreach (var statement in testCoverage.CoveredStatements)
        {
          // Each statement's list is created on its first covering test.
          if (!myCoveringTests.TryGetValue(statement, out var tests))
            myCoveringTests[statement] = tests = new List<Pair<IUnitTestElement, IUnitTestSession>>();
          tests.Add(Pair.Of(element, session));
        }
      }
    }

    public Lifetime Lifetime => myLifetime.Lifetime;

    /// <summary>
    /// An uncovered statement gets details over an empty list rather than null, so IsCovered is
    /// false and every count is zero.
    /// </summary>
    public IStatementCoverageDetails GetCoverageDetails(StatementId statementId) =>
      new Details(myCoveringTests.TryGetValue(statementId, out var tests) ? tests : new List<Pair<IUnitTestElement, IUnitTestSession>>(), myResultManager);

    public ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }

    public void Dispose() => myLifetime.Terminate();

    private class Details : IUnitTestsCoverageDetails
    {
      private readonly List<Pair<IUnitTestElement, IUnitTestSession>> myTests;

      public Details(List<Pair<IUnitTestElement, IUnitTestSession>> tests, IUnitTestResultManager resultManager)
      {
        myTests = tests;
        // Counts are taken once, when the details are created, so later result changes are not
        // reflected. Example: tests with results Failed, Outdated and Passed give Total 3, Failed
        // 1 and Outdated 1, so both IsCovered and Outdated are true.
        FailedTestsCount = tests.Count(test => resultManager.GetResult(test.First) == UnitTestResultStatus.Failed);
        OutdatedTestsCount = tests.Count(test => resultManager.GetResult(test.First) == UnitTestResultStatus.Outdated);
      }

      public bool IsCovered => TotalTestsCount > 0;
      public bool Outdated => OutdatedTestsCount > 0;
      public int TotalTestsCount => myTests.Count;
      public int FailedTestsCount { get; }
      public int OutdatedTestsCount { get; }

      public IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests() => myTests;
    }
  }
}
