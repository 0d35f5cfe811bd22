/*
 * Tests navigation between profiled functions and source declarations against fake solutions,
 * snapshots and UI services from the test shell. OpenSnapshot creates a snapshot file beside a
 * fake solution holding the given declarations, activates it, and returns the snapshot's component
 * container. Each test takes its navigation or call-tree component from that container. The class
 * belongs to the MessageBox collection, so its tests never run in parallel with the other tests in
 * that collection.
 */
using System;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotComponents.Local;
using JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi;
using JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdeCore
{
  [Collection(nameof(MessageBox))]
  public class NavigationTests
  {
    /// <summary>
    /// All fake declarations sit in this one file at different offsets, so a visited location is
    /// identified by its offset.
    /// </summary>
    private static readonly FileSystemPath ourSource = FileSystemPath.Parse("/src/Worker.cs");

    /// <summary>
    /// The tracker's value is read right after Activate returns, so this helper relies on
    /// activation having finished by then.
    /// </summary>
    private static SnapshotComponentContainer OpenSnapshot(Shell shell, params IDeclaredElement[] declarations)
    {
      var snapshotFile = Shell.NewFolder().Combine("run.dtp");
      System.IO.File.WriteAllText(snapshotFile.FullPath, "index");
      var solution = shell.OpenSolution(new Solution(snapshotFile.Parent.Combine("A.sln"), new IProject[0], declarations));
      solution.GetComponent<ISnapshotActivator>().Activate(snapshotFile, SnapshotOpeningScenario.OpenFromDialog);
      return solution.GetComponent<IActiveSnapshotComponentTracker>().Value;
    }

    [Fact]
    public void AFunctionGoesToItsDeclarationOrSaysWhyNot()
    {
      using var shell = new Shell(Shell.NewFolder());
      // Run has one declaration, Step has two overloads, and Split is one element with two ranges
      // in the same file.
      var overloadA = new DeclaredElement("App.Worker", "Step", new ProjectFileTextRange(ourSource, 300));
      var overloadB = new DeclaredElement("App.Worker", "Step", new ProjectFileTextRange(ourSource, 500));
      var partial = new DeclaredElement("App.Worker", "Split", new ProjectFileTextRange(ourSource, 10), new ProjectFileTextRange(ourSource, 900));
      var snapshot = OpenSnapshot(shell, new DeclaredElement("App.Worker", "Run", new ProjectFileTextRange(ourSource, 120)), overloadA, overloadB, partial);
      var navigation = snapshot.GetComponent<ToSourceCodeNavigationService>();

      // Four cases. The single match opens the editor at offset 120, and the two overloads are
      // offered as a choice. An unknown type and a function without names each show a popup with
      // the no-source banner, which is why two banners are expected.
      navigation.Navigate(new FunctionUIDm(1, "App.Worker", "Run"), true);
      navigation.Navigate(new FunctionUIDm(2, "App.Worker", "Step"), true);
      navigation.Navigate(new FunctionUIDm(3, "App.Other", "Run"), true);
      navigation.Navigate(new FunctionUIDm(4, null, null), true);
      // Navigation results arrive through the shell's threading, so assertions wait for it to go
      // idle first.
      shell.Threading.WaitUntilIdle();
      Assert.Contains(EditorNavigation.Visited, r => r.File == ourSource && r.Offset == 120);
      Assert.Equal(new[] {overloadA, overloadB}, shell.Get<DeclaredElementNavigationService>().OfferedChoices.Single());
      Assert.Equal(new[] {"No source code found for selected method", "No source code found for selected method"},
        shell.Get<JetPopupMenus>().Shown.Select(menu => menu.NoItemsBanner.Text));
      Assert.False(navigation.CanNavigate(new FunctionUIDm(4, null, null)));

      // The silent variant never offers a choice. An element with two ranges and two overloaded
      // elements both count as more than one destination, and no match reports no source; each
      // result goes to the status bar.
      navigation.NavigateToSingleMatchSilently(new FunctionUIDm(5, "App.Worker", "Split"));
      shell.Threading.WaitUntilIdle();
      Assert.Equal("More than one destination found in source code", shell.Get<StatusBar>().Text);
      navigation.NavigateToSingleMatchSilently(new FunctionUIDm(6, "App.Worker", "Step"));
      shell.Threading.WaitUntilIdle();
      Assert.Equal("More than one destination found in source code", shell.Get<StatusBar>().Text);
      navigation.NavigateToSingleMatchSilently(new FunctionUIDm(7, "App.Gone", "Step"));
      shell.Threading.WaitUntilIdle();
      Assert.Equal("No source code found for selected method", shell.Get<StatusBar>().Text);
    }

    [Fact]
    public void LocateInSnapshotShowsTheDeclarationsFunctionInTheCallTree()
    {
      using var shell = new Shell(Shell.NewFolder());
      var snapshot = OpenSnapshot(shell);
      var callTree = snapshot.GetComponent<SnapshotCallTree>();
      var run = new FunctionUIDm(2, "App.Worker", "Run");
      // Two functions named Run live in different types; locating must pick App.Worker.Run by its
      // full path, not by name alone.
      callTree.Roots.Add(new NamespaceTreeNode("App", null,
        new NamespaceTreeNode("Other", null, new NamespaceTreeNode("Run", new FunctionUIDm(1, "App.Other", "Run"))),
        new NamespaceTreeNode("Worker", null, new NamespaceTreeNode("Run", run))));
      var action = new LocateInSnapshotAction();

      // The only navigation recorded is to the Worker Run node, not the Other one.
      var atRun = new DataContext(snapshot).With(PsiDataConstants.DECLARED_ELEMENTS, new IDeclaredElement[] {new DeclaredElement("App.Worker", "Run")});
      Assert.True(action.Update(atRun, new ActionPresentation(), () => false));
      action.Execute(atRun, () => { });
      Assert.Equal(new[] {run}, callTree.Navigated);

      // Stop is declared but absent from the call tree, and a context without declared elements
      // has nothing to locate; both disable the action.
      var atUnprofiled = new DataContext(snapshot).With(PsiDataConstants.DECLARED_ELEMENTS, new IDeclaredElement[] {new DeclaredElement("App.Worker", "Stop")});
      Assert.False(action.Update(atUnprofiled, new ActionPresentation(), () => false));
      Assert.False(action.Update(new DataContext(snapshot), new ActionPresentation(), () => false));

      // A solution without an active snapshot disables the action, and its FunctionViewer throws.
      // Assert.Throws matches the exact Exception type, not a subclass.
      var noSnapshot = shell.OpenSolution(new Solution(FileSystemPath.Parse("/B.sln"), new IProject[0]));
      Assert.False(action.Update(new DataContext(noSnapshot).With(PsiDataConstants.DECLARED_ELEMENTS, new IDeclaredElement[] {new DeclaredElement("App.Worker", "Run")}), new ActionPresentation(), () => false));
      Assert.Throws<Exception>(() => noSnapshot.GetComponent<FunctionViewer>().Show(run));
    }
  }
}
