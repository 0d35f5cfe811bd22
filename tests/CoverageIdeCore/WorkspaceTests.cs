/*
 * Checks how a solution's coverage workspace is bound, published, used and closed, how a caret in
 * an editor document selects coverage tree nodes, and how source code locations turn into
 * navigation targets. The workspace tests each start a CoverageShell, open a solution in it and
 * bind through the solution's ISolutionCoverageWorkspaceController. They then assert on the
 * workspace lifetime, the active workspace tracker and the registry. The two private factories
 * shape the binding: one reports failure, and the other blocks inside CreateWorkspace until its
 * gate is set, so a close can be requested while a bind is still pending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Common.Util.Navigation;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.DataContext;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.Navigation.Actions;
using JetBrains.dotCover.Ide.Core.Navigation.Model;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.CoverageIdeCore
{
  public class WorkspaceTests
  {
    /// <summary>
    /// Returns false on every call with both out values null, so the binding that uses it takes its
    /// failure path and raises the error notification asserted in
    /// ABindingClosedBeforeItEndsOrFailedLeavesNoWorkspace.
    /// </summary>
    private class FailingFactory : IWorkspaceFactory
    {
      public bool CreateWorkspace(object[] contextComponents, out LifetimeDefinition storageLifetimeDefinition, out IWorkspace workspace)
      {
        // Out parameters must be assigned before returning; null for both matches the false
        // result.
        storageLifetimeDefinition = null;
        workspace = null;
        return false;
      }
    }

    /// <summary>
    /// Creates its workspace only once the gate opens, so that a close can come while the binding still runs.
    /// </summary>
    private class GatedFactory : IWorkspaceFactory
    {
      /// <summary>
      /// Does the real creation once the gate opens; its result and both out values are passed
      /// through unchanged.
      /// </summary>
      private readonly IWorkspaceFactory myFactory;

      public GatedFactory(IWorkspaceFactory factory)
      {
        myFactory = factory;
      }

      /// <summary>
      /// Starts unset, so the first CreateWorkspace call blocks until the test calls Set; nothing
      /// resets it, so any later call passes straight through.
      /// </summary>
      public System.Threading.ManualResetEventSlim Gate { get; } = new System.Threading.ManualResetEventSlim();

      public bool CreateWorkspace(object[] contextComponents, out LifetimeDefinition storageLifetimeDefinition, out IWorkspace workspace)
      {
        // Waits with no timeout: if Gate is never set, the binding never ends.
        Gate.Wait();
        return myFactory.CreateWorkspace(contextComponents, out storageLifetimeDefinition, out workspace);
      }
    }

    /// <summary>
    /// Follows one solution through two binds: the first workspace is closed through the
    /// controller, the second by ending the solution's lifetime, and each must be dead afterwards.
    /// </summary>
    [Fact]
    public async Task TheSolutionsWorkspaceIsBoundPublishedAndClosedWithTheSolution()
    {
      using var shell = new CoverageShell();
      // A child of the shell lifetime that the solution is opened under, so terminating it at the
      // end closes the solution without ending the shell.
      var opened = new LifetimeDefinition(shell.Lifetime);
      var app = new Project("App", false, FileSystemPath.Parse("/o/App.dll"));
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {app}), opened.Lifetime);
      var controller = solution.GetComponent<ISolutionCoverageWorkspaceController>();
      // Read once, so the same ActiveWorkspace property is seen set after the bind and cleared
      // after the close.
      var active = solution.GetComponent<IActiveWorkspaceTracker>().ActiveWorkspace;

      var workspace = await shell.BindSolutionWorkspace(solution);
      Assert.Same(workspace, active.Value);
      Assert.True(workspace.GetComponent<IWorkspaceContext>().IsSolutionCoverageWorkspace());
      Assert.True(controller.TryExecuteWithWorkspace(_ => { }));

      // The solution's structure rebuilds the coverage tree of a snapshot loaded into it.
      var snapshot = workspace.LoadSnapshot(CoverageShell.SampleTree());
      // Cast to the concrete builder to read its Rebuilds counter; WaitFor polls until exactly one
      // rebuild has happened, and the tree must then list the single project App by its output
      // assembly name.
      var tree = (SolutionBasedCoverageTreeBuilder) snapshot.GetComponent<ISolutionBasedCoverageTreeBuilder>();
      Assert.True(Shell.WaitFor(() => tree.Rebuilds == 1));
      Assert.Equal(new[] {"App"}, tree.Projects.Select(p => p.OutputAssemblies.Single().AssemblyName));

      // Closing through the controller must end the workspace lifetime, clear the active workspace
      // and make TryExecuteWithWorkspace return false.
      await controller.CloseWorkspaceAsync();
      Assert.False(workspace.Lifetime.IsAlive);
      Assert.Null(active.Value);
      Assert.False(controller.TryExecuteWithWorkspace(_ => { }));

      var second = await shell.BindSolutionWorkspace(solution);
      // Terminating the solution's lifetime on the dispatcher, with no close call, must also end
      // the rebound workspace.
      shell.Threading.Dispatcher.Invoke("close", opened.Terminate);
      Assert.False(second.Lifetime.IsAlive);
    }

    /// <summary>
    /// Covers two binds that must leave nothing behind: one closed while its factory is still
    /// blocked, and one whose factory fails.
    /// </summary>
    [Fact]
    public async Task ABindingClosedBeforeItEndsOrFailedLeavesNoWorkspace()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var controller = solution.GetComponent<ISolutionCoverageWorkspaceController>();
      var notifications = solution.GetComponent<ISolutionCoverageNotificationsSink>().Notifications;
      var registry = shell.Get<WorkspacesRegistry>();
      var bound = new List<IWorkspace>();
      // Collects every workspace the controller announces as bound; it must stay empty through
      // both binds.
      controller.BoundToWorkspace.Advise(shell.Lifetime, bound.Add);

      var factory = new GatedFactory(shell.Get<SolutionCoverageWorkspaceFactory>());
      // The bind starts and blocks in the factory, the close is requested, and only then is the
      // gate opened, so the close arrives before the workspace exists.
      var binding = controller.BindToWorkspaceAsync(factory);
      var closing = controller.CloseWorkspaceAsync();
      factory.Gate.Set();
      await closing;
      await binding;
      // The workspace the released factory creates must not stay in the registry; WaitFor allows
      // its removal to land after the awaited tasks.
      Assert.True(Shell.WaitFor(() => !registry.Workspaces.Any()));
      Assert.Empty(bound);

      // A factory that returns false must give a single error notification with the message below
      // and no bound workspace.
      await controller.BindToWorkspaceAsync(new FailingFactory());
      Assert.True(Shell.WaitFor(() => notifications.Any()));
      Assert.Equal((NotificationType.Error, "Failed to create external storage for coverage results"), (notifications.Single().First, notifications.Single().Second));
      Assert.Empty(bound);
    }

    /// <summary>
    /// Places an editor caret at offsets in Worker.cs and expects OpenInCoverageTreeAction to
    /// request the node of the innermost statement under it.
    /// </summary>
    [Fact]
    public async Task TheCaretsStatementIsSelectedInTheCoverageTree()
    {
      using var shell = new CoverageShell();
      var project = new Project("App", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var workspace = await shell.BindSolutionWorkspace(solution);
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      var snapshot = workspace.LoadSnapshot(CoverageShell.SampleTree());
      ((DocumentStatementsProvider) snapshot.GetComponent<IDocumentStatementsProvider>()).Documents["/src/Worker.cs"] = new List<DocumentStatement>
      {
        new DocumentStatement(new StatementId("Run", 0), new PdbRange(1, 1, 2, 1), true, new CoverageNodeId(5),
          new DocumentStatement(new StatementId("Run", 1), new PdbRange(1, 5, 1, 9), true, new CoverageNodeId(7)))
      };
      var selected = new List<CoverageNodeId>();
      presentation.TryGetComponent<ICoverageNodesSelector>().SelectCoverageNodeRequested.Advise(shell.Lifetime, selected.Add);
      var document = new Document("void Run() {}\n}\n", new ProjectFile(project, FileSystemPath.Parse("/src/Worker.cs")));
      // Builds a data context whose editor caret sits at the given offset of the document.
      IDataContext Caret(int offset) => new DataContext(solution).With(DocumentModelDataConstants.EDITOR_CONTEXT, new DocumentEditorContext(new DocumentOffset(document, offset)));
      var action = new OpenInCoverageTreeAction();

      Assert.True(action.Update(Caret(1), new ActionPresentation(), () => false));
      action.Execute(Caret(1), () => { });
      action.Execute(Caret(5), () => { });
      Assert.Equal(new[] {new CoverageNodeId(5), new CoverageNodeId(7)}, selected);
      Assert.False(action.Update(Caret(15), new ActionPresentation(), () => false));
      // A context with no editor caret must also disable the action.
      Assert.False(action.Update(new DataContext(solution), new ActionPresentation(), () => false));
    }

    /// <summary>
    /// Converts SourceCodeInfo values to navigation containers; the container kind follows which
    /// optional parts are given.
    /// </summary>
    [Fact]
    public void SourceCodeLocationsBecomeNavigationTargets()
    {
      // Namespace N with the nested type path A, B gives a type container named N.A+B, with +
      // joining the nested type to its outer one.
      var type = new SourceCodeInfo("App", "net8.0", "N", new[] {"A", "B"}).ToNavigationInfoContainer();
      Assert.IsType<NavigationInfoContainer.Type>(type);
      Assert.Equal("N.A+B", type.TypeInfo.GetFullyQualifiedTypeName());

      // With no namespace and a member name but no signature, the result is a property-or-event
      // container whose type name is just A.
      var property = Assert.IsType<NavigationInfoContainer.PropertyOrEvent>(new SourceCodeInfo("App", null, null, new[] {"A"}, "Name").ToNavigationInfoContainer());
      Assert.Equal(("A", "Name"), (property.TypeInfo.GetFullyQualifiedTypeName(), property.MemberName));

      // Adding the signature "()" turns the same shape into a method container.
      var method = Assert.IsType<NavigationInfoContainer.Method>(new SourceCodeInfo("App", null, "N", new[] {"A"}, "Run", "()").ToNavigationInfoContainer());

      // Nested function entries make a nested function container whose parent method is still Run.
      var nested = Assert.IsType<NavigationInfoContainer.NestedFunction>(new SourceCodeInfo("App", null, "N", new[] {"A"}, "Run", "()", null,
        new[] {new NestedFunctionInfo(0, null, "(int)"), new NestedFunctionInfo(null, "Local", "(string)")}).ToNavigationInfoContainer());
      Assert.Equal("Run", nested.Info.GetParentMethodNavigationInfo().GetShortTypeMemberName());
    }
  }
}
