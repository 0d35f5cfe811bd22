/*
 * Checks what the plugin's markup adapter serves for coverage highlighters in an editor document.
 * Line markers give their covering tests, deduplicated, failed first and in pages, and background
 * and marker highlighters are shown for the active snapshot's statements. Covering tests are
 * requested through the adapter's model extension by highlighter id and by the count already
 * received. The second test binds a solution workspace, gives its snapshot three statements for
 * Calc.cs, and watches the adapter's highlighters appear, follow an edit and disappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.DocumentModel;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.Highlighting;
using JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Rider.Model;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.CoverageIdePlugin
{
  public class LineMarkerTests
  {
    /// <summary>
    /// Coverage details that report covered, not outdated and no failures on every call; the tests
    /// come from a delegate that runs on each access, so a throwing delegate makes each access
    /// throw.
    /// </summary>
    private class Covered : IUnitTestsCoverageDetails
    {
      private readonly Func<IEnumerable<Pair<IUnitTestElement, IUnitTestSession>>> myTests;

      public Covered(Func<IEnumerable<Pair<IUnitTestElement, IUnitTestSession>>> tests) => myTests = tests;

      public bool IsCovered => true;
      public bool Outdated => false;
      /// <summary>
      /// Calls the delegate again, so the count reflects what it returns at that moment.
      /// </summary>
      public int TotalTestsCount => myTests().Count();
      public int FailedTestsCount => 0;
      public int OutdatedTestsCount => 0;
      public IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests() => myTests();
    }

    /// <summary>
    /// Asks for the covering tests of the highlighter with the given id after the first received
    /// ones, and blocks for the reply.
    /// </summary>
    private static RdDotCoverCoveringTestsRequestResult Request(RiderMarkupModelAdapter adapter, long id, int received)
    {
      var task = adapter.GetExtension(new Key<RdDotCoverLineMarkerCoveringTestsProviderModel>("covering tests")).GetCoveringTests
        .Start(new RdDotCoverCoveringTestsRequest(id, received)).Task;
      // A reply that never comes fails the assertion instead of hanging; a faulted request throws
      // from Wait, which the final assertion of the first test relies on.
      Assert.True(task.Wait(TimeSpan.FromSeconds(10)), "The request did not end");
      return task.Result;
    }

    /// <summary>
    /// Builds four tests with distinct results plus 1200 more, then requests covering tests for
    /// three line markers.
    /// </summary>
    [Fact]
    public void ALineMarkerListsItsCoveringTestsOnceFailedFirstInPages()
    {
      using var shell = PluginShell.Create();
      // Both projects hold a test named N.Passed, so the ids must differ by their project prefix.
      var (app, app48) = (new Project("App.Tests", false), new Project("App.Tests.net48", false));
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {app, app48}));
      var session = new UnitTestSession(shell.Lifetime, "S");
      var results = solution.GetComponent<UnitTestResultManager>();
      // Records a result for a new element; only a failed one gets the message "expected 1".
      IUnitTestElement Test(string id, IProject project, UnitTestResultStatus status = UnitTestResultStatus.Success)
      {
        var element = new UnitTestElement(id, project);
        results.SetResult(element, status, status == UnitTestResultStatus.Failed ? "expected 1" : null);
        return element;
      }
      // Marking N.Outdated as outdated gives one outdated test among the four.
      var (passed, failed, outdated, other) = (Test("N.Passed", app), Test("N.Failed", app, UnitTestResultStatus.Failed), Test("N.Outdated", app), Test("N.Passed", app48));
      results.MarkOutdated(outdated);
      var many = Enumerable.Range(0, 1200).Select(i => Test("Many.T" + i, app)).ToList();
      Pair<IUnitTestElement, IUnitTestSession>[] In(IEnumerable<IUnitTestElement> tests) => tests.Select(test => Pair.Of(test, (IUnitTestSession) session)).ToArray();

      var document = new Document("a();\nb();\n");
      var adapter = new RiderMarkupModelAdapter(document, typeof(RdDotCoverLineMarkerCoveringTestsProviderModel));
      solution.GetComponent<RiderMarkupHost>().MarkupAdapters.Add(adapter);
      var registry = shell.Get<IHighlightingAttributeRegistry>();
      // Builds a line marker over offsets 0 to 4 from the given details.
      RiderCoverageLineMarkerHighlighter Marker(params IStatementCoverageDetails[] details) =>
        new RiderCoverageLineMarkerHighlighter(registry, new RangeMarker(shell.Lifetime, document, new TextRange(0, 4)), HighlighterIds.CoveredByFailedTestsMarker, details, () => null);

      // Both details list passed, so the union is four distinct tests: failed first, outdated
      // next, then the two N.Passed ones in any order.
      var line = adapter.AddHighlighter(Marker(new Covered(() => In(new[] {passed, outdated, other})), new Covered(() => In(new[] {passed, failed}))));
      var first = Request(adapter, line, 0);
      Assert.Equal(new[] {"App.Tests::N.Failed", "App.Tests::N.Outdated"}, first.Tests.Take(2).Select(test => test.Id));
      Assert.Equal(new[] {"App.Tests::N.Passed", "App.Tests.net48::N.Passed"}, first.Tests.Skip(2).Select(test => test.Id).OrderBy(id => id));
      Assert.Equal((1, 1, false), (first.FailedTestsCount, first.OutdatedTestsCount, first.HasMore));
      // N.Failed is split into namespace N and presentation Failed, and the session name and
      // failure message come along.
      Assert.Equal(("N", "Failed", "S", RdUnitTestStatus.Failed, "expected 1"), first.Tests.Select(t => (t.Namespace, t.Presentation, t.SessionName, t.Status, t.Message)).First());

      var page = adapter.AddHighlighter(Marker(new Covered(() => In(many))));
      // 1200 tests come in pages of 500: from 0 the page is full and more remain, from 1000 the
      // last 200 arrive with nothing after, and from 1200 the page is empty.
      Assert.Equal((500, true), (Request(adapter, page, 0).Tests.Count, Request(adapter, page, 0).HasMore));
      Assert.Equal((200, false), (Request(adapter, page, 1000).Tests.Count, Request(adapter, page, 1000).HasMore));
      Assert.Empty(Request(adapter, page, 1200).Tests);

      // A throwing details delegate yields an empty list rather than a failed request, while
      // asking a background highlighter, which is no line marker, makes the request fail.
      var broken = adapter.AddHighlighter(Marker(new Covered(() => throw new InvalidOperationException("the session is gone"))));
      Assert.Empty(Request(adapter, broken, 0).Tests);
      Assert.ThrowsAny<Exception>(() => Request(adapter, adapter.AddHighlighter(new RiderCoverageBackgroundHighlighter(registry, new RangeMarker(shell.Lifetime, document, new TextRange(0, 1)))), 0));
    }

    /// <summary>
    /// Adds the document's adapter to the host, checks the highlighters and tooltips made for the
    /// snapshot's statements, edits the text, then removes the adapter.
    /// </summary>
    [Fact]
    public async Task AnOpenedDocumentShowsTheActiveSnapshotsCoverageUntilItCloses()
    {
      using var shell = PluginShell.Create();
      var project = new Project("App", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var snapshot = (await shell.BindSolutionWorkspace(solution)).LoadSnapshot(CoverageShell.SampleTree());
      ((DocumentStatementsProvider) snapshot.GetComponent<IDocumentStatementsProvider>()).Documents["/src/Calc.cs"] = new List<DocumentStatement>
      {
        new DocumentStatement(new StatementId("M", 0), new PdbRange(1, 1, 1, 5), true, null),
        new DocumentStatement(new StatementId("M", 1), new PdbRange(1, 6, 1, 10), true, null),
        new DocumentStatement(new StatementId("M", 2), new PdbRange(2, 1, 2, 5), false, null)
      };
      var document = new Document("a(); b();\nc();\n", new ProjectFile(project, FileSystemPath.Parse("/src/Calc.cs")));
      var adapter = new RiderMarkupModelAdapter(document, typeof(TooltipProviderModel));
      var adapters = solution.GetComponent<RiderMarkupHost>().MarkupAdapters;

      adapters.Add(adapter);
      // Five highlighters: one background per statement and one line marker per line.
      Assert.True(Shell.WaitFor(() => adapter.Highlighters.Count == 5));
      var backgrounds = adapter.Highlighters.OfType<RiderCoverageBackgroundHighlighter>().OrderBy(h => h.Range.StartOffset).ToList();
      Assert.Equal(new[] {(new TextRange(0, 4), HighlighterIds.CoveredCode), (new TextRange(5, 9), HighlighterIds.CoveredCode), (new TextRange(10, 14), HighlighterIds.UncoveredCode)},
        backgrounds.Select(h => (h.Range, h.AttributeId)));
      Assert.Equal(("#D8D8D8", "#4D4D49"), (backgrounds[2].Attributes.BackgroundColor, backgrounds[2].Attributes.DarkBackgroundColor));
      var tooltip = adapter.GetExtension(new Key<TooltipProviderModel>("tooltip")).GetTooltip;
      Assert.Equal(new[] {(HighlighterIds.CoveredMarker, 2, "<b>2</b> statements covered"), (HighlighterIds.UncoveredMarker, 1, "Statement uncovered")},
        Enumerable.Range(1, 5).Select(id => (id, marker: adapter.GetHighlighter(id) as RiderCoverageLineMarkerHighlighter)).Where(m => m.marker != null)
          .Select(m => (m.marker.AttributeId, m.marker.StatementsCoverageDetails.Count, ((HtmlStringTooltipModel) tooltip.Start(m.id).Result).Html)));
      // An id with no highlighter gives a tooltip with no HTML.
      Assert.Null(((HtmlStringTooltipModel) tooltip.Start(99).Result).Html);
      // Inserting one character at offset 0 shifts the uncovered range from 10 to 14 to 11 to 15,
      // so the range follows edits.
      document.ReplaceText(0, 0, "x");
      Assert.Equal(new TextRange(11, 15), backgrounds[2].Range);

      // Removing the adapter from the host must clear every highlighter it held.
      adapters.Remove(adapter);
      Assert.Empty(adapter.Highlighters);
    }
  }
}
