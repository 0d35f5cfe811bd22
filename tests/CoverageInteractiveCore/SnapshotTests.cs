/*
 * Exercises the interactive snapshot layer over the shell's sample workspace: exclude actions run
 * through a data context, presenters that follow filtering settings and target frameworks, reports
 * built into the folder a stubbed save dialog returns, the lifetime of a workspace presentation,
 * and the path mapping root passed to the snapshot. Node ids below are those of the sample tree: 1
 * root, 2 App.dll, 3 namespace App, 4 Worker with members 5 Run, 6 Stop and 7 Name, and 8 Helper
 * with member 9 Help. The collection attribute keeps these tests from running in parallel with
 * others in the same collection, since they read and set the static MessageBox state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Progress;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.CoverageTree;
using JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Actions;
using JetBrains.dotCover.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Interactive.Core.Workspaces;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Snapshot;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using Xunit;

namespace Tests.CoverageInteractiveCore
{
  [Collection(nameof(MessageBox))]
  public class SnapshotTests
  {
    private static CoverageNodeId[] Nodes(params int[] ids) => ids.Select(id => new CoverageNodeId(id)).ToArray();

    /// <summary>
    /// Runs an action the way a menu would: Update decides whether it is enabled, and only then
    /// does Execute run; the result tells whether it ran.
    /// </summary>
    private static bool Run(IExecutableAction action, IDataContext context)
    {
      if (!action.Update(context, new ActionPresentation(), () => false))
        return false;
      action.Execute(context, () => { });
      return true;
    }

    [Fact]
    public void ExcludeActionsExcludeTheSelectedNodesOrAddTheirFilters()
    {
      using var shell = new CoverageShell();
      var workspace = shell.OpenWorkspace();
      var excluded = workspace.SnapshotContainer.Value.GetComponent<ManualNodesFilterConfigurator>().Excluded;
      // The context an action sees: the focused workspace id plus the chosen node ids.
      DataContext Selected(params int[] ids) => new DataContext(shell.Container)
        .With(WorkspaceDataConstants.FocusedWorkspaceId, workspace.GetComponent<WorkspaceId>())
        .With(CoverageTreeDataConstant.SELECTED_NODES, Nodes(ids));

      // Without a focused workspace the action is disabled.
      Assert.False(Run(new ExcludeNodesAction(), new DataContext(shell.Container).With(CoverageTreeDataConstant.SELECTED_NODES, Nodes(5))));
      Assert.True(Run(new ExcludeNodesAction(), Selected(6)));
      Assert.Equal(Nodes(6), excluded);
      // Node 6 is already excluded, so the action is disabled for it.
      Assert.False(Run(new ExcludeNodesAction(), Selected(6)));
      // Keeping Run (5) gives the set {6, 7, 8}: Run's siblings and the Helper type; Run's
      // ancestors and Help (9) under Helper are not listed.
      Assert.True(Run(new ExcludeAllNodesExceptSelectedAction(), Selected(5)));
      Assert.Equal(Nodes(6, 7, 8).ToHashSet(), excluded);
      // Each exclusion that ran was queued as one free-threaded UI task with this title.
      Assert.Equal(new[] {"Excluding nodes", "Excluding nodes"}, shell.Get<UITaskExecutor>().FreeThreaded.Executed);

      excluded.Clear();
      // Selecting Worker (4), its member Run (5) and Help (9) excludes only 4 and 9; each becomes
      // a filter at its own level, a type giving a class mask with function "*" and a member
      // giving both class and function.
      Assert.True(Run(new ExcludeNodesAndCreateCoverageFilterAction(), Selected(4, 5, 9)));
      Assert.Equal(Nodes(4, 9).ToHashSet(), excluded);
      Assert.Equal(new[] {"App.dll;*;App.Worker;*", "App.dll;*;App.Helper;Help"}, shell.Get<IFilterSettingsAccessor>().GetCoverageFilters().ExcludeFilters.Select(f => f.ToString()));
      // The action is disabled for the root node.
      Assert.False(Run(new ExcludeNodesAndCreateCoverageFilterAction(), Selected(1)));

      // Calling Execute directly skips Update; an id that isn't in the tree is reported through
      // the message box.
      new ExcludeNodesAction().Execute(Selected(99), () => { });
      Assert.Equal("No coverage node #99 in the snapshot", MessageBox.Shown.Last());
    }

    [Fact]
    public void TheSnapshotPresentersFollowTheSettingsAndTheTargetFrameworks()
    {
      using var shell = new CoverageShell();
      var workspace = shell.OpenWorkspace();
      // The empty array is the presentation's context objects.
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      var snapshot = workspace.SnapshotContainer.Value;

      shell.Settings.SetValue((FilteringSettings s) => s.HideAutoProperties, true);
      // Of the two indexed file masks, only the enabled one reaches the documents configurator.
      shell.Settings.SetIndexedValue(FilteringSettings.FileMasksExpression, "*/Generated/*", true);
      shell.Settings.SetIndexedValue(FilteringSettings.FileMasksExpression, "*.old.cs", false);
      // Waits for the settings changes to reach the snapshot's components before asserting.
      shell.Threading.WaitUntilIdle();
      var filters = presentation.GetComponent<IManualFilterFeaturePresenter>();
      Assert.True(snapshot.GetComponent<AutoPropertiesFilterConfigurator>().HideAutoProperties);
      Assert.Equal(new[] {"*/Generated/*"}, snapshot.GetComponent<DocumentsFilterConfigurator>().Masks);
      // Name (7) is an auto property in a Generated file, so settings exclude nodes; manual
      // exclusions are tracked separately and start empty.
      Assert.True(filters.HasNodesExcludedByFilteringSettings);
      Assert.False(filters.HasManuallyExcludedNodes);
      snapshot.GetComponent<ManualNodesFilterConfigurator>().ExcludeNodes(Nodes(8));
      shell.Threading.WaitUntilIdle();
      Assert.True(filters.HasManuallyExcludedNodes);
      filters.ResetManuallyExcludedNodes();
      shell.Threading.WaitUntilIdle();
      Assert.False(filters.HasManuallyExcludedNodes);

      var frameworks = presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>();
      var net8 = TargetFrameworkId.Create("net8.0");
      var net48 = TargetFrameworkId.Create("net48");
      var configurator = snapshot.GetComponent<TargetFrameworkFilterConfigurator>();
      Assert.True(frameworks.Visible.Value);
      // Frameworks in first-seen order: Run's net8.0, then Stop's net48; Help's net8.0 isn't
      // repeated and Name has none.
      Assert.Equal(new[] {net8, net48}, frameworks.AllItems);
      // With nothing selected, every framework counts as shown.
      Assert.Equal("All Target Frameworks", frameworks.Text.Value);
      // Selecting net8.0 excludes every other framework, here net48, both in the configurator and
      // in the shared presentation state.
      frameworks.SelectedItems.Add(net8);
      Assert.Equal(new[] {net48}, configurator.GetExcludedTargetFrameworks());
      Assert.Equal(new[] {net48}, presentation.GetComponent<ISnapshotPresentationState>().ExcludedTargetFrameworks.Value);
      Assert.Equal("net8.0", frameworks.Text.Value);
      Assert.False(frameworks.AreAllSelected.Value);
      // Clearing the selection brings back all frameworks.
      frameworks.SelectedItems.Remove(net8);
      Assert.Empty(configurator.GetExcludedTargetFrameworks());
      Assert.True(frameworks.AreAllSelected.Value);
    }

    [Fact]
    public void TheTargetFrameworkSelectionOutlivesASnapshotReload()
    {
      using var shell = new CoverageShell();
      var workspace = shell.OpenWorkspace();
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      var net8 = TargetFrameworkId.Create("net8.0");
      presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>().SelectedItems.Add(net8);
      // Reloading replaces the snapshot container, and the selection kept on the presentation is
      // applied to the new snapshot.
      workspace.LoadSnapshot(CoverageShell.SampleTree());
      Assert.Equal(new[] {net8}, presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>().SelectedItems);
      Assert.Equal(new[] {TargetFrameworkId.Create("net48")}, workspace.SnapshotContainer.Value.GetComponent<TargetFrameworkFilterConfigurator>().GetExcludedTargetFrameworks());
    }

    [Fact]
    public void ReportsGoToTheChosenFileWhichCanBeOpenedAfterwards()
    {
      var opener = Directory.CreateTempSubdirectory().FullName;
      File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
      File.SetUnixFileMode(Path.Combine(opener, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      using var shell = new CoverageShell();
      var workspace = shell.OpenWorkspace();
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      var dialog = shell.Get<FileSaveDialog>();
      var folder = FileSystemPath.Parse(Directory.CreateTempSubdirectory().FullName);

      dialog.Folder = folder;
      // Answers no to yes/no questions for the JSON and XML reports; the HTML report below answers
      // yes and gets opened.
      MessageBox.YesNoAnswer = _ => false;
      presentation.GetComponent<IJsonReportBuilderPresenter>().Build();
      // 41 is the root's 5 of 12 (41.67), not rounded up.
      Assert.Contains("\"CoveragePercent\": 41", File.ReadAllText(folder.Combine("Sample.json").FullPath));
      presentation.GetComponent<IDetailedXmlReportBuilderPresenter>().Build();
      Assert.Equal("41", System.Xml.Linq.XDocument.Load(folder.Combine("Sample.xml").FullPath).Root.Attribute("CoveragePercent").Value);
      // The chosen folder is stored as the initial directory, and the dialog was opened there.
      Assert.Equal(folder.FullPath, shell.Settings.GetValue((ReportingFeatureSettings s) => s.InitialDirectory));
      Assert.Equal(folder.FullPath, dialog.OpenedIn);

      var path = System.Environment.GetEnvironmentVariable("PATH");
      // Puts the fake opener ahead of the real PATH; the finally block restores it so later tests
      // see the original value.
      System.Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
      try
      {
        MessageBox.YesNoAnswer = _ => true;
        presentation.GetComponent<IHtmlReportBuilderPresenter>().Build();
        // Run's row shows 3 of 4 as 75%.
        Assert.Contains("<td>Run</td><td>75%</td>", File.ReadAllText(folder.Combine("Sample.html").FullPath));
        // The opener runs as a separate process, so the test polls for its output for up to five
        // seconds.
        Assert.True(SpinWaitFor(() => File.Exists(Path.Combine(opener, "opened"))));
        Assert.Equal(folder.Combine("Sample.html").FullPath, File.ReadAllText(Path.Combine(opener, "opened")).Trim());
      }
      finally
      {
        System.Environment.SetEnvironmentVariable("PATH", path);
      }

      // With no folder chosen, no report file is written.
      dialog.Folder = null;
      presentation.GetComponent<INDependReportBuilderPresenter>().Build();
      Assert.False(File.Exists(folder.Combine("Sample.ndepend.xml").FullPath));
      // A folder that doesn't exist makes the build fail, and the failure is shown in a message
      // box.
      dialog.Folder = folder.Combine("missing");
      presentation.GetComponent<INDependReportBuilderPresenter>().Build();
      Assert.StartsWith("Failed to create report. ", MessageBox.Shown.Last());
    }

    /// <summary>
    /// Spins until the condition holds or 5000 ms pass, and returns whether it held.
    /// </summary>
    private static bool SpinWaitFor(System.Func<bool> condition) => System.Threading.SpinWait.SpinUntil(condition, 5000);

    [Fact]
    public void APresentationIsRegisteredByItsWorkspaceAndEndsWithIt()
    {
      using var shell = new CoverageShell();
      // The workspace gets its own lifetime so the test can end it before the shell.
      var workspaceLifetime = new LifetimeDefinition();
      var workspace = shell.Get<JetBrains.dotCover.ClientCore.Workspaces.Model.Interface.WorkspacesRegistry>().CreateWorkspace(workspaceLifetime.Lifetime, "Sample");
      var registry = shell.Get<IWorkspacePresentationsRegistry>();
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(workspaceLifetime.Lifetime, workspace, new object[] {"context"});
      Assert.Same(presentation, registry.TryGetWorkspacePresentation(workspace.GetComponent<WorkspaceId>()));
      Assert.Equal("context", presentation.GetComponent<IWorkspacePresentationContext>().TryGetValue<string>());
      // Before any snapshot is loaded, the presentation has no framework presenter.
      Assert.Null(presentation.TryGetComponent<ITargetFrameworkFilterFeaturePresenter>());

      workspace.LoadSnapshot(CoverageShell.SampleTree());
      var first = presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>();
      workspace.LoadSnapshot(CoverageShell.SampleTree());
      var second = presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>();
      // Each load creates a new presenter, and the old one is emptied once its snapshot is
      // replaced.
      Assert.NotSame(first, second);
      Assert.Empty(first.AllItems);
      Assert.Equal(2, second.AllItems.Count);

      // Ending the workspace lifetime unregisters the presentation and empties its current
      // presenter.
      workspaceLifetime.Terminate();
      Assert.Null(registry.TryGetWorkspacePresentation(workspace.GetComponent<WorkspaceId>()));
      Assert.Empty(second.AllItems);
    }

    [Fact]
    public void ThePathMappingRootIsPassedOnToTheSnapshot()
    {
      // A settable root, used to check that later changes reach the snapshot.
      var root = new Property<FileSystemPath>(Lifetime.Eternal, "root", FileSystemPath.Parse("/build/src"));
      using var shell = new CoverageShell(null, new RootProvider(root));
      var workspace = shell.OpenWorkspace();
      var consumer = workspace.SnapshotContainer.Value.GetComponent<PathMappingRootConsumer>();
      Assert.Equal("/build/src", consumer.Root);
      root.Value = FileSystemPath.Parse("/other");
      Assert.Equal("/other", consumer.Root);
      using var defaults = new CoverageShell();
      // Without a custom provider, the root is null.
      Assert.Null(defaults.OpenWorkspace().SnapshotContainer.Value.GetComponent<PathMappingRootConsumer>().Root);
    }

    /// <summary>
    /// The new RootPath hides the base one, and listing IPathMappingRootProvider again maps the
    /// interface's RootPath to it.
    /// </summary>
    private class RootProvider : DefaultPathMappingRootProvider, IPathMappingRootProvider
    {
      public RootProvider(IProperty<FileSystemPath> rootPath) => RootPath = rootPath;
      public new IProperty<FileSystemPath> RootPath { get; }
    }
  }
}
