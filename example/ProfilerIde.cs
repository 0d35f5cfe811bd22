/*
 * Runs profiler IDE scenarios from static entry points and prints what the components recorded.
 * Each entry point opens a solution as a child container of the shell, builds a data context, and
 * calls solution or snapshot components. Snapshots takes artefacts from the shell's session
 * collection by file name. It then either activates them or runs one of four actions, gated by
 * that action's Update. Navigate and Locate go through OpenSnapshot, which turns
 * "Type.Member=file:offset" strings into declared elements, activates a temporary file and returns
 * the active snapshot's container. The entry points share the SplitMember and WaitFor helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Features.SnapshotComponents.Local;
using JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi;
using JetBrains.IDE;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace Example
{
  /// <summary>
  /// The IDE's part for the profiler integration: opens a solution in the container and invokes the part's actions and components.
  /// </summary>
  public static class ProfilerIde
  {
    public static void Snapshots(ComponentContainer shell, string action, string[] snapshotNames)
    {
      var solution = OpenSolution(shell, new Solution(FileSystemPath.Parse("Example.sln"), new IProject[0]));
      // Matching uses only the file name, so same-named snapshots in different folders all match,
      // and names with no match are dropped, possibly leaving an empty list.
      var artefacts = shell.GetComponent<ISessionCollection>().Sessions.SelectMany(s => s.Artifacts)
        .Where(a => snapshotNames.Contains(a.Path.Name)).Cast<IArtefact>().ToList();
      var context = new DataContext(solution).With(DotTraceIdeDataConstants.Artefacts, artefacts);
      // Export output below combines the current directory with the export file name, so this
      // folder and those printed paths must agree.
      shell.GetComponent<FileSaveDialog>().Folder = FileSystemPath.Parse(Environment.CurrentDirectory);
      // "activate" returns early and never reaches the action switch below.
      if (action == "activate")
      {
        foreach (var artefact in artefacts)
          solution.GetComponent<ISnapshotActivator>().Activate(artefact, SnapshotOpeningScenario.SnapshotList);
        // Value may be null, in which case the line ends after the label.
        Console.WriteLine("active snapshot: " + solution.GetComponent<IActiveSnapshotComponentTracker>().Value?.Snapshot);
        foreach (var reason in shell.GetComponent<SnapshotStatistics>().OpenReasons)
          Console.WriteLine($"opened {reason.First.Name} ({reason.Second})");
        return;
      }
      // An unknown action throws before anything runs.
      var executable = action switch
      {
        "open" => (IExecutableAction) new OpenInViewer(),
        "export" => new ExportSnapshot(),
        "delete" => new DeleteNodeAction(),
        "copy-path" => new CopySnapshotPathToClipboardAction(),
        _ => throw new ArgumentException("unknown action " + action)
      };
      // When Update returns false, the method returns before Execute, so a disabled action has no
      // side effects.
      var enabled = executable.Update(context, new ActionPresentation(), () => false);
      Console.WriteLine($"{action}: {(enabled ? "enabled" : "disabled")} for {artefacts.Count} snapshot(s)");
      if (!enabled)
        return;
      executable.Execute(context, () => { });
      // Execute may queue work, and waiting for idle lets it finish before Opened and the file
      // states are read.
      shell.GetComponent<ShellThreading>().WaitUntilIdle();
      foreach (var opened in shell.GetComponent<OpenSnapshotUtil>().Opened)
        Console.WriteLine($"opened in viewer: {opened.First} ({opened.Second})");
      // These paths are computed, not checked, so a missing export file still prints a line.
      if (action == "export")
        foreach (var artefact in artefacts)
          Console.WriteLine("exported: " + FileSystemPath.Parse(Environment.CurrentDirectory).Combine(artefact.CreateExportFileName()));
      if (action == "delete")
        foreach (var artefact in artefacts)
          Console.WriteLine($"{artefact.Path.Name}: {(artefact.Path.ExistsFile ? "kept" : "deleted")}");
      if (action == "copy-path")
        Console.WriteLine("clipboard: " + shell.GetComponent<Clipboard>().Text);
    }

    public static void SolutionSessions(ComponentContainer shell, string[] outputs)
    {
      // The project name and path are the output string, and the flag is true only for names
      // ending ".Web.dll": "Site.Web.dll" gets true, "Tool.dll" false.
      var projects = outputs.Select(output => (IProject) new Project(output, output.EndsWith(".Web.dll"), FileSystemPath.Parse(output))).ToArray();
      var solution = OpenSolution(shell, new Solution(FileSystemPath.Parse("Example.sln"), projects));
      var sessions = solution.GetComponent<ISolutionSessionsProvider>().Sessions;
      // Sessions may appear asynchronously, and after the five-second timeout the loop prints
      // whatever exists, possibly nothing.
      WaitFor(() => sessions.Count > 0);
      foreach (var session in sessions)
        Console.WriteLine($"{session.SessionFolder.Name}: process {session.ProcessName}, {session.Configuration.ApplicationKind}");
    }

    public static void FilterBySolution(ComponentContainer shell, string solutionFile, bool filter)
    {
      // The setting is written in a container whose lifetime ends with this block, so the reopened
      // solution shows whether the value outlives that container.
      using (var lifetime = new LifetimeDefinition())
      {
        var solution = shell.CreateChild(lifetime.Lifetime, typeof(SolutionComponentAttribute), new Solution(FileSystemPath.Parse(solutionFile), new IProject[0]));
        solution.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value = filter;
      }
      var reopened = OpenSolution(shell, new Solution(FileSystemPath.Parse(solutionFile), new IProject[0]));
      Console.WriteLine("filter snapshots by solution: " + reopened.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value);
    }

    /// <summary>
    /// Navigates from a profiled function to its declarations, given as Type.Member=file:offset.
    /// </summary>
    public static void Navigate(ComponentContainer shell, string function, string[] declarations)
    {
      var snapshot = OpenSnapshot(shell, declarations);
      var (type, method) = SplitMember(function);
      // The function id is always 1 here.
      snapshot.GetComponent<ToSourceCodeNavigationService>().Navigate(new FunctionUIDm(1, type, method), true);
      shell.GetComponent<ShellThreading>().WaitUntilIdle();
      // Three outcomes are printed: editor ranges visited, the choices offered when several
      // declarations exist, and popup banners.
      foreach (var range in EditorNavigation.Visited)
        Console.WriteLine("editor: " + range);
      foreach (var choice in shell.GetComponent<DeclaredElementNavigationService>().OfferedChoices)
        Console.WriteLine("choose one of: " + string.Join(", ", choice.SelectMany(e => e.Declarations)));
      foreach (var menu in shell.GetComponent<JetPopupMenus>().Shown)
        Console.WriteLine("popup: " + menu.NoItemsBanner.Text);
    }

    /// <summary>
    /// From the declaration at the caret (Type.Member) to that function in the active snapshot, whose functions are given as Type.Member.
    /// </summary>
    public static void Locate(ComponentContainer shell, string caretMember, string[] snapshotFunctions)
    {
      var snapshot = OpenSnapshot(shell, new string[0]);
      var callTree = snapshot.GetComponent<SnapshotCallTree>();
      // Ids start at 1 in input order, so the second function is #2, and the printed #id shows
      // which entry was reached.
      var id = 0;
      foreach (var function in snapshotFunctions)
      {
        var (type, method) = SplitMember(function);
        // Each root is a type node holding one method node that carries the function id.
        callTree.Roots.Add(new NamespaceTreeNode(type, null, new NamespaceTreeNode(method, new FunctionUIDm(++id, type, method))));
      }
      var (caretType, caretMethod) = SplitMember(caretMember);
      // The caret element is built without source ranges.
      var context = new DataContext(snapshot).With(PsiDataConstants.DECLARED_ELEMENTS, new IDeclaredElement[] {new DeclaredElement(caretType, caretMethod)});
      var action = new LocateInSnapshotAction();
      Console.WriteLine(LocateInSnapshotAction.Title + ": " + (action.Update(context, new ActionPresentation(), () => false) ? "enabled" : "disabled"));
      // Execute is called whatever Update returned.
      action.Execute(context, () => { });
      foreach (var function in callTree.Navigated)
        Console.WriteLine($"call tree shows #{function.Id} {function}");
    }

    /// <summary>
    /// The child lives as long as the shell and is not disposed here.
    /// </summary>
    private static ComponentContainer OpenSolution(ComponentContainer shell, ISolution solution) =>
      shell.CreateChild(shell.Lifetime, typeof(SolutionComponentAttribute), solution);

    private static ComponentContainer OpenSnapshot(ComponentContainer shell, string[] declarations)
    {
      // Grouping by the part before '=' merges repeated members: "N.T.M=a.cs:10" and
      // "N.T.M=b.cs:20" give one element ("N.T", "M") with two ranges. An entry without '=' or ':'
      // throws on parts[1] or place[1], and a non-numeric offset throws in int.Parse.
      var elements = declarations.Select(declaration => declaration.Split('=')).GroupBy(parts => parts[0]).Select(group =>
      {
        var (type, method) = SplitMember(group.Key);
        var ranges = group.Select(parts => parts[1].Split(':')).Select(place => new ProjectFileTextRange(FileSystemPath.Parse(place[0]), int.Parse(place[1])));
        return (IDeclaredElement) new DeclaredElement(type, method, ranges.ToArray());
      });
      var solution = OpenSolution(shell, new Solution(FileSystemPath.Parse("Example.sln"), new IProject[0], elements));
      // GetTempFileName creates an empty file, and its path becomes the snapshot file to activate.
      var snapshotFile = FileSystemPath.Parse(System.IO.Path.GetTempFileName());
      solution.GetComponent<ISnapshotActivator>().Activate(snapshotFile, SnapshotOpeningScenario.OpenFromDialog);
      return solution.GetComponent<IActiveSnapshotComponentTracker>().Value;
    }

    private static (string Type, string Member) SplitMember(string member)
    {
      // Splitting at the last dot keeps namespace dots in the type: "N.T.M" gives ("N.T", "M").
      // With no dot, LastIndexOf returns -1 and Substring(0, -1) throws.
      var dot = member.LastIndexOf('.');
      return (member.Substring(0, dot), member.Substring(dot + 1));
    }

    private static void WaitFor(Func<bool> condition)
    {
      // The condition is polled every 20 ms for up to five seconds, and a timeout returns
      // silently, leaving callers to print whatever state exists.
      var deadline = DateTime.UtcNow.AddSeconds(5);
      while (!condition() && DateTime.UtcNow < deadline)
        System.Threading.Thread.Sleep(20);
    }
  }
}
