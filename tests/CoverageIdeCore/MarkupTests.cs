/*
 * Tests how statement ranges are built from PDB ranges over a text document, nested, clamped and
 * kept up to date as the document is edited. They also cover the checksum sent when a file is
 * saved on disk and the coverage details and tooltips for solution coverage and plain coverage.
 * The remaining facts check a document's project context and that SequentialTasksInvocator runs
 * its calls one at a time. Snapshot fills the statement double of a fresh workspace with
 * statements A to D for one path, and most facts build on that.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using Tests.CoverageInteractiveCore;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.CoverageIdeCore
{
  public class MarkupTests
  {
    /// <summary>
    /// This constant hides System.IO.Path inside the class, which is why file-system calls below
    /// write System.IO.Path in full.
    /// </summary>
    private const string Path = "/src/A.cs";
    // "if (x) { y(); }" is 0-15 with y(); at 9-13, "z();" at 16-20, each line ending in a line break.
    private const string Text = "if (x) { y(); }\nz();\n";
    /// <summary>
    /// Four statements of method "M" with indexes 0 to 3.
    /// </summary>
    private static readonly StatementId A = new StatementId("M", 0), B = new StatementId("M", 1), C = new StatementId("M", 2), D = new StatementId("M", 3);

    private static ILightContainer Snapshot(CoverageShell shell, bool solutionCoverage = false)
    {
      var workspace = shell.Get<WorkspacesRegistry>().CreateWorkspace(shell.Lifetime, "Sample", new WorkspaceContext(solutionCoverage));
      var snapshot = workspace.LoadSnapshot(CoverageShell.SampleTree());
      ((DocumentStatementsProvider) snapshot.GetComponent<IDocumentStatementsProvider>()).Documents[Path] = new List<DocumentStatement>
      {
        new DocumentStatement(C, new PdbRange(2, 1, 2, 99), false, null),
        new DocumentStatement(A, new PdbRange(1, 1, 1, 16), true, null, new DocumentStatement(B, new PdbRange(1, 10, 1, 14), true, null)),
        new DocumentStatement(D, new PdbRange(9, 1, 9, 2), true, null)
      };
      return snapshot;
    }

    /// <summary>
    /// Returns null when the statement has no range; level gives the nesting depth, which is 1 for
    /// B inside A.
    /// </summary>
    private static IStatementTextRange Range(IDocumentStatementRangesCollection ranges, StatementId id, out int level) =>
      ranges.TryGetStatementRange(id, out var range, out level) ? range : null;

    /// <summary>
    /// Returns InvalidRange for a missing statement so it can be compared directly.
    /// </summary>
    private static TextRange At(IDocumentStatementRangesCollection ranges, StatementId id) => Range(ranges, id, out _)?.TextRange ?? TextRange.InvalidRange;

    [Fact]
    public async Task StatementRangesComeFromThePdbRangesSortedAndNested()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var ranges = await solution.GetComponent<IDocumentStatementRangesBuilder>().BuildStatementRangesAsync(shell.Lifetime, new Document(Text), FileSystemPath.Parse(Path), Snapshot(shell));

      Assert.Equal(new TextRange(0, 15), At(ranges, A));
      Assert.Equal(new TextRange(9, 13), Range(ranges, B, out var level).TextRange);
      Assert.Equal(1, level);
      // The end column past the line is clamped to the line's end with its break; a line past the document's end gives no range.
      Assert.Equal(new TextRange(16, 21), At(ranges, C));
      Assert.Null(Range(ranges, D, out _));

      // Only top-level ranges are returned, so B is missing here and shows up as A's nested
      // statement when the query covers offsets 10 to 11.
      Assert.Equal(new[] {A, C}, ranges.GetStatementRangesOver(new TextRange(0, 21)).Select(r => r.StatementId));
      var over = ranges.GetStatementRangesOver(new TextRange(10, 11)).Single();
      Assert.Equal(A, over.StatementId);
      Assert.Equal(new[] {B}, over.NestedStatements.Select(r => r.StatementId));
      // Offsets 15 to 16 are the line break between the two statements, which no range covers.
      Assert.Empty(ranges.GetStatementRangesOver(new TextRange(15, 16)));
    }

    [Fact]
    public void AResetReplacesTheRangesAndTellsOfAllStatements()
    {
      // The collection starts with exact ranges; Reset replaces both its ranges and its exactness.
      var ranges = new DocumentStatementRangesCollection(new[] {new StatementTextRange(new TextRange(0, 5), A, true, null)}, true);
      var fired = new List<StatementRangesChangedEventArgs>();
      ranges.StatementRangesChanged.Advise(ranges.Lifetime, fired.Add);

      ranges.Reset(1, new[] {new StatementTextRange(new TextRange(2, 4), B, true, null)}, false);

      // A reset fires the shared AllStatementsChanged instance, not a list of ids.
      Assert.Same(StatementRangesChangedEventArgs.AllStatementsChanged, fired.Single());
      Assert.Null(Range(ranges, A, out _));
      Assert.Equal(new TextRange(2, 4), At(ranges, B));
      Assert.False(ranges.ExactRanges);
    }

    [Fact]
    public async Task RangesFollowTheEditsOfTheDocument()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var document = new Document(Text);
      var ranges = await solution.GetComponent<IDocumentStatementRangesBuilder>().BuildStatementRangesAsync(shell.Lifetime, document, FileSystemPath.Parse(Path), Snapshot(shell));
      var affected = new List<IReadOnlyCollection<StatementId>>();
      ranges.StatementRangesChanged.Advise(shell.Lifetime, args => affected.Add(args.ChangedStatements));

      // Typing inside y(); grows it and its parent, which turn invalid; the next line shifts.
      document.ReplaceText(10, 0, "xx");
      // Inserting two characters at 10 moves A from 0-15 to 0-17 and B from 9-13 to 9-15, and
      // shifts C from 16-21 to 18-23.
      Assert.Equal(new[] {A, B}.ToHashSet(), affected.Last().ToHashSet());
      Assert.Equal(new TextRange(0, 17), At(ranges, A));
      Assert.False(Range(ranges, A, out _).IsValid);
      Assert.Equal(new TextRange(9, 15), At(ranges, B));
      Assert.Equal(new TextRange(18, 23), At(ranges, C));
      Assert.True(Range(ranges, C, out _).IsValid);

      // Deleting a whole statement removes it.
      document.ReplaceText(18, 5, "");
      Assert.Contains(C, affected.Last());
      Assert.Null(Range(ranges, C, out _));

      // Code typed after the last statement gets a synthetic statement; typing on glues to it.
      document.ReplaceText(18, 0, "w();");
      document.ReplaceText(22, 0, "v");
      // "w();" at 18 to 22 plus "v" at 22 form one synthetic range from 18 to 23.
      var synthetic = ranges.GetStatementRangesOver(new TextRange(18, 23)).Single();
      Assert.True(synthetic.StatementId.IsSynthetic());
      Assert.Equal(new TextRange(18, 23), synthetic.TextRange);
      Assert.Equal(2, affected.Last().Count(id => id.IsSynthetic()));

      // An edit over several statements merges them into the first one.
      document.ReplaceText(5, 15, "q");
      // The text is 23 characters; replacing 15 of them with "q" leaves 9, and A, which began
      // before the edit, takes all of it.
      Assert.Equal(new TextRange(0, 9), ranges.GetStatementRangesOver(new TextRange(0, 9)).Single().TextRange);
      Assert.Equal(new TextRange(0, 9), At(ranges, A));
      Assert.Null(Range(ranges, B, out _));
      Assert.Contains(synthetic.StatementId, affected.Last());
    }

    [Fact]
    public void AFileSavedOnDiskGivesItsSha1ToTheHandler()
    {
      // The checksum below relies on SHA-1 not being a forbidden algorithm.
      Assert.False(ChecksumAlgorithmsHelper.IsForbiddenAlgorithm(HashAlgorithms.Sha1));
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var folder = Directory.CreateTempSubdirectory();
      var file = FileSystemPath.Parse(System.IO.Path.Combine(folder.FullName, "A.cs"));
      var other = System.IO.Path.Combine(folder.FullName, "B.cs");
      File.WriteAllText(file.FullPath, "old");
      var saved = new List<SavedStateChangedEventArgs>();
      // Changes in the temporary folder are tracked so disk writes reach the saved-state provider.
      shell.Get<IFileSystemTracker>().AdviseDirectoryChanges(shell.Lifetime, FileSystemPath.Parse(folder.FullName), false);
      solution.GetComponent<IDocumentSavedStatesProvider>().AdviseSavedStateChanges(shell.Lifetime, file, args => { lock (saved) saved.Add(args); });

      // Writing B.cs first checks that a change to another file in the folder never reaches A.cs's
      // handler.
      File.WriteAllText(other, "other");
      File.WriteAllText(file.FullPath, "class A {}");
      // The expected checksum is SHA-1 over the UTF-8 bytes of the new text.
      var expected = new DocumentChecksum(HashAlgorithms.Sha1, SHA1.HashData("class A {}"u8.ToArray()));
      // The handler may run on another thread, so the list is only touched under its lock.
      Shell.WaitFor(() => { lock (saved) return saved.Any(args => args.Checksum.Equals(expected)); });

      lock (saved)
      {
        Assert.Contains(saved, args => args.Checksum.Equals(expected));
        Assert.All(saved, args => Assert.Equal(file, args.FilePath));
      }
      folder.Delete(true);
    }

    /// <summary>
    /// Pairs a statement with the given status and its details, cast to unit-test details, as the
    /// tooltip builder takes them.
    /// </summary>
    private static StatementCoverageInfo<IUnitTestsCoverageDetails> Info(IStatementsCoverageDetailsCollection details, StatementId id, StatementRangeStatus status = StatementRangeStatus.Normal) =>
      new StatementCoverageInfo<IUnitTestsCoverageDetails>(new StatementCoverageInfo(id, status, true), (IUnitTestsCoverageDetails) details.GetCoverageDetails(id));

    [Fact]
    public async Task SolutionCoverageGivesTheCoveringTestsOfEachStatementAndItsTooltip()
    {
      using var shell = new CoverageShell();
      var project = new Project("App", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var snapshot = Snapshot(shell, true);
      var (test1, test2) = (new UnitTestElement("T1", project), new UnitTestElement("T2", project));
      solution.GetComponent<UnitTestElementManager>().Elements.AddRange(new[] {test1, test2});
      // T2 is marked failed so the tooltip for A counts one passed and one failed test.
      solution.GetComponent<UnitTestResultManager>().SetResult(test2, UnitTestResultStatus.Failed);
      // Each entry ties a test of session "S" to statements it covers: T1 covers A and B, T2
      // covers A alone.
      TestCoverageInfo Covered(string test, params StatementId[] statements) => new TestCoverageInfo(new UnitTestSessionTestId("S", new UnitTestPersistentElementId(test)), statements);
      ((DocumentReverseCoverageProvider) snapshot.GetComponent<IDocumentReverseCoverageProvider>()).Documents[Path] = new List<TestCoverageInfo> {Covered("T1", A, B), Covered("T2", A)};

      Task<IStatementsCoverageDetailsCollection> building = null;
      // The build is started on the dispatcher and awaited outside it.
      shell.Threading.Dispatcher.Invoke("test", () => building = solution.GetComponent<IDocumentStatementsCoverageInfoBuilder>().BuildCoverageInfoAsync(shell.Lifetime, FileSystemPath.Parse(Path), snapshot));
      var details = await building;

      var tooltips = solution.GetComponent<IUnitTestsCoverageMarkerTooltipBuilder>();
      Assert.Equal("Statement covered by tests\n \n1 test passed, 1 test failed\n \n(click to see the tests)", tooltips.BuildTooltip(new[] {Info(details, A)}).Text);
      // Statements are numbered by their order in the input; the Modified and New statuses change
      // the heading and show the previous state.
      Assert.Equal("Code has been changed since the last build.\n \nPrevious state: 3 statements partly covered by tests\n \n" +
                   "Statement 1 covered: 1 test passed, 1 test failed\nStatement 2 covered: 1 test passed\nStatement 3 changed. Previous state: uncovered\nStatement 4 added\n \n(click to see the tests)",
        tooltips.BuildTooltip(new[] {Info(details, A), Info(details, B), Info(details, C, StatementRangeStatus.Modified), Info(details, D, StatementRangeStatus.New)}).Text);
      // Seven statements are passed, but the tooltip ends after statement 5 with "...".
      Assert.EndsWith("Statement 5 uncovered\n...\n \n(click to see the tests)", tooltips.BuildTooltip(Enumerable.Repeat(Info(details, A), 1).Concat(Enumerable.Repeat(Info(details, C), 6))).Text);
      Assert.Equal("Code has been added since the last build", tooltips.BuildTooltip(new[] {Info(details, C, StatementRangeStatus.New)}).Text);
    }

    [Fact]
    public async Task SolutionCoverageForAnEndedLifetimeIsCanceledWithoutAnError()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var snapshot = Snapshot(shell, true);
      // The lifetime is already terminated before the build starts.
      var ended = new JetBrains.Lifetimes.LifetimeDefinition();
      ended.Terminate();
      var errors = new StringWriter();
      var console = System.Console.Error;
      // Stderr is captured through a synchronized writer, as background work may write to it, to
      // check that the cancellation is not logged as an error.
      System.Console.SetError(TextWriter.Synchronized(errors));
      try
      {
        Task<IStatementsCoverageDetailsCollection> building = null;
        shell.Threading.Dispatcher.Invoke("test", () => building = solution.GetComponent<IDocumentStatementsCoverageInfoBuilder>().BuildCoverageInfoAsync(ended.Lifetime, FileSystemPath.Parse(Path), snapshot));
        await Assert.ThrowsAnyAsync<System.OperationCanceledException>(() => building);
        // Leaves time for any late background logging before stderr is restored.
        Thread.Sleep(200);
      }
      finally
      {
        System.Console.SetError(console);
      }
      Assert.DoesNotContain("UnitTestsCoverageInfoBuilder", errors.ToString());
    }

    [Fact]
    public async Task OtherCoverageMarksEachStatementCoveredOrNot()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var snapshot = Snapshot(shell);

      Task<IStatementsCoverageDetailsCollection> building = null;
      shell.Threading.Dispatcher.Invoke("test", () => building = solution.GetComponent<IDocumentStatementsCoverageInfoBuilder>().BuildCoverageInfoAsync(shell.Lifetime, FileSystemPath.Parse(Path), snapshot));
      var details = await building;

      // Plain coverage follows the statement flags: B is covered and C is not.
      Assert.True(details.GetCoverageDetails(B).IsCovered);
      Assert.False(details.GetCoverageDetails(C).IsCovered);
      var tooltips = solution.GetComponent<ISimpleCoverageMarkerTooltipBuilder>();
      Assert.Equal("3 statements covered, 1 statement uncovered", tooltips.BuildTooltip(3, 1, true).Text);
      Assert.Equal("Document has been changed since the coverage analysis was performed.\n \nPrevious state: Statement uncovered", tooltips.BuildTooltip(0, 1, false).Text);
    }

    [Fact]
    public void ADocumentsContextIsItsProjectsAssemblyAndCurrentFramework()
    {
      using var shell = new CoverageShell();
      // One output path per target framework; the expected context is App.Core under net8.0.
      var project = new Project("App", false, FileSystemPath.Parse("/o/net8.0/App.Core.dll"), FileSystemPath.Parse("/o/net48/App.Core.dll"));
      project.TargetFrameworks.Add(TargetFrameworkId.Create("net8.0"));
      project.TargetFrameworks.Add(TargetFrameworkId.Create("net48"));
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var contexts = solution.GetComponent<IDocumentContextProvider>();

      var context = contexts.TryGetCurrentDocumentContext(new Document(Text, new ProjectFile(project, FileSystemPath.Parse(Path))));

      Assert.Equal(("App.Core", "net8.0"), (context.AssemblyName, context.TargetFrameworkId));
      // A document with no project file has no context.
      Assert.Null(contexts.TryGetCurrentDocumentContext(new Document(Text)));
    }

    [Fact]
    public async Task SequentialTasksRunOneAfterAnother()
    {
      var order = new List<string>();
      var done = new TaskCompletionSource();
      var calls = 0;
      // The first call waits 100 ms and later ones 1 ms, so overlapping calls would interleave
      // their start and end entries.
      var invocator = new SequentialTasksInvocator(TaskScheduler.Default, async () =>
      {
        // The counter is incremented atomically because calls may run on different pool threads.
        var call = Interlocked.Increment(ref calls);
        lock (order) order.Add("start " + call);
        await Task.Delay(call == 1 ? 100 : 1);
        lock (order) order.Add("end " + call);
        // Only the third call completes the wait, so the fact ends after all three have run.
        if (call == 3) done.SetResult();
      });

      invocator.BeginInvoke();
      invocator.BeginInvoke();
      invocator.BeginInvoke();
      await done.Task.WaitAsync(System.TimeSpan.FromSeconds(10));

      Assert.Equal(new[] {"start 1", "end 1", "start 2", "end 2", "start 3", "end 3"}, order);
    }
  }
}
