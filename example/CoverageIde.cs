/*
 * Runs three command-line jobs inside a shell container and a solution container built by
 * WithSolution. Ranges builds a snapshot whose statements are the non-empty lines of a source file
 * and maps them onto an in-memory document. It then applies one edit and prints each statement
 * range, marking the ranges that changed. Tooltip prints the simple coverage tooltip text for
 * given counts, and SolutionFilters adds an exclude filter on the shell's dispatcher, then prints
 * the solution-local excludes and the shared filter XML. WithSolution terminates the shared
 * lifetime on the dispatcher even when the job throws.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace Example
{
  /// <summary>
  /// The IDE's part for the coverage IDE core: the shell and an opened solution.
  /// </summary>
  public static class CoverageIde
  {
    /// <summary>
    /// Each non-empty line of the file is one statement of the snapshot; the edit replaces removeLength characters at offset.
    /// </summary>
    public static int Ranges(string sourceFile, int offset, int removeLength, string insertText) =>
      WithSolution(sourceFile + ".sln", new SettingsStore(), (lifetime, shell, solution) =>
    {
      // The absolute path also serves as the key under which the statements are registered for
      // this document.
      var file = FileSystemPath.Parse(Path.GetFullPath(sourceFile));
      // The text is split on '\n' only, so a '\r' stays at the end of its line and counts in that
      // line's length.
      var lines = File.ReadAllText(file.FullPath).Split('\n');
      var workspace = shell.GetComponent<WorkspacesRegistry>().CreateWorkspace(lifetime, file.Name);
      // The snapshot holds only an empty root, and its statements come from the lines registered
      // just below. For example, lines "a", "" and "b" give statements 1 and 3, each running from
      // column 1 to its line's length plus 1.
      var snapshot = workspace.LoadSnapshot(new CoverageNode(1, CoverageNodeKind.Root, "All", 0, 0));
      ((DocumentStatementsProvider) snapshot.GetComponent<IDocumentStatementsProvider>()).Documents[file.FullPath] = lines
        .Select((line, index) => (line, index)).Where(l => l.line.Trim().Length > 0)
        .Select(l => new DocumentStatement(new StatementId("line", l.index + 1), new PdbRange(l.index + 1, 1, l.index + 1, l.line.Length + 1), true, null)).ToList();
      // The document is built from the same file text the lines came from, so statement positions
      // match its offsets.
      var document = new Document(File.ReadAllText(file.FullPath));
      // Result blocks until the ranges are built.
      var ranges = solution.GetComponent<IDocumentStatementRangesBuilder>().BuildStatementRangesAsync(lifetime, document, file, snapshot).Result;
      // The subscription is made before the edit, so the change the edit causes is printed.
      ranges.StatementRangesChanged.Advise(lifetime, args => Console.WriteLine("changed: " + args));
      // A literal backslash-n in the argument becomes a real line break, so multi-line text can be
      // passed on a command line.
      document.ReplaceText(offset, removeLength, insertText.Replace("\\n", "\n"));
      // Lists every range over the whole edited text. A range that is no longer valid is marked as
      // changed, and its text is trimmed at the end.
      foreach (var range in ranges.GetStatementRangesOver(new TextRange(0, document.GetText().Length)))
        Console.WriteLine($"{range.StatementId} {range.TextRange}{(range.IsValid ? "" : " changed")}: {document.GetText().Substring(range.TextRange.StartOffset, range.TextRange.Length).TrimEnd()}");
      return 0;
    });

    public static int Tooltip(int covered, int uncovered, bool changed) =>
      WithSolution("A.sln", new SettingsStore(), (_, _, solution) =>
      {
        // BuildTooltip receives the negation of changed.
        Console.WriteLine(solution.GetComponent<ISimpleCoverageMarkerTooltipBuilder>().BuildTooltip(covered, uncovered, !changed).Text);
        return 0;
      });

    /// <summary>
    /// Adds an exclude filter while the solution is open; it lands in the solution's settings, kept in settingsFile.
    /// </summary>
    public static int SolutionFilters(string solutionFile, string settingsFile, string filterText) =>
      WithSolution(solutionFile, new SettingsStore(FileSystemPath.Parse(Path.GetFullPath(settingsFile))), (_, shell, solution) =>
    {
      // Returns 2 when the filter text does not parse.
      if (!CoverageFilterSettingsStringParser.TryParse(filterText, out var filter))
      {
        Console.Error.WriteLine("a filter is module;version;class;function");
        return 2;
      }
      // The filter is added through the shell's dispatcher, so the settings change runs on its
      // main thread before the solution-local filters are read.
      shell.GetComponent<ShellThreading>().Dispatcher.Invoke("exclude", () => shell.GetComponent<IFilterSettingsAccessor>().AddExcludeCoverageFilters(new[] {filter}));
      // The success result is not checked; the local filters are read right after the add.
      shell.GetComponent<IPerScopeFilterSettingsAccessor>().TryGetCoverageFiltersForScope(FilterScope.SolutionLocal, out var local);
      foreach (var exclude in local.ExcludeFilters)
        Console.WriteLine("solution exclude " + exclude);
      // Prints the coverage filter XML as the shared solution settings now hold it.
      Console.WriteLine(solution.GetComponent<ISharedSolutionSettingsProvider>()
        .GetValue((JetBrains.dotCover.Ide.Core.FilterManagement.Model.FilterSettingsManagerSettings s) => s.CoverageFilterXml));
      return 0;
    });

    /// <summary>
    /// Opens the shell and the solution, runs the job and closes both on the main thread, as the IDE does.
    /// </summary>
    private static int WithSolution(string solutionFile, SettingsStore settings, Func<Lifetime, ComponentContainer, ComponentContainer, int> job)
    {
      // The lifetime is ended in the finally block on the dispatcher, not by disposal on this
      // thread.
      var lifetime = new LifetimeDefinition();
      // The shell gets the threading, coverage filter and statement range assemblies, plus the
      // given settings store.
      var shell = new ComponentContainer(lifetime.Lifetime, new[] {typeof(IThreading).Assembly, typeof(FilterScope).Assembly, typeof(IDocumentStatementRangesBuilder).Assembly}, settings);
      try
      {
        // The solution is a child container of the shell for solution components, opened with no
        // projects and sharing the shell's lifetime.
        return job(lifetime.Lifetime, shell, shell.CreateChild(lifetime.Lifetime, typeof(SolutionComponentAttribute), new Solution(FileSystemPath.Parse(Path.GetFullPath(solutionFile)), new IProject[0])));
      }
      finally
      {
        // Runs whether the job returns or throws, and ends the lifetime for both containers on the
        // main thread.
        shell.GetComponent<ShellThreading>().Dispatcher.Invoke("close", lifetime.Terminate);
      }
    }
  }
}
