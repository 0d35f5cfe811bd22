/*
 * Drives the solution coverage browser model through one scenario: saving before a workspace
 * exists and before a snapshot is loaded, tracking the busy flag, writing the snapshot to the file
 * a stubbed save dialog returns, and changing which tests the coverage statistics count. Each step
 * relies on the state the step before it leaves behind, so the assertions must keep this order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Core;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.UnitTesting.Sessions;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Rider.Model;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.CoverageIdePlugin
{
  public class SolutionCoverageBrowserTests
  {
    [Fact]
    public async Task TheBrowserShowsTheSolutionsWorkspaceSavesItsSnapshotAndCountsForTheChosenTests()
    {
      using var shell = PluginShell.Create();
      var project = new Project("App.Tests", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var browser = shell.Get<SolutionModel>().GetCurrentSolution().GetDotCoverModel().SolutionCoverageBrowser;
      var dialogs = shell.Get<CommonFileDialogs>();
      // SaveData returns an error text on failure and null on success, and the helper waits for
      // its task synchronously.
      string Save() => browser.SaveData.Start(Unit.Instance).Result;
      var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "A.dcvr");
      // The stubbed dialog hands back this path as the chosen file.
      dialogs.Answer = FileSystemPath.Parse(file);
      // No workspace is bound yet, so the save fails with this message.
      Assert.Equal("External storage not found", Save());

      var workspace = await shell.BindSolutionWorkspace(solution);
      Assert.Equal(workspace.GetComponent<WorkspaceId>().ToString(), browser.WorkspaceId.Value);
      Assert.Equal("Snapshot is not open", Save());

      // Disposing the returned notification ends the operation, and that clears the busy flag
      // again.
      var operation = solution.GetComponent<ISolutionCoverageNotificationsSink>().AddOperationNotification("Covering");
      Assert.True(browser.IsBusy.Value);
      operation.Dispose();
      Assert.False(browser.IsBusy.Value);

      // Cast to the concrete configurator so the test can read its active group and elements.
      var groups = (UnitTestsCoverageTreeConfigurator) workspace.LoadSnapshot(CoverageShell.SampleTree()).GetComponent<IUnitTestsCoverageTreeConfigurator>();
      Assert.Null(Save());
      // The saved file is XML whose single root child is the sample tree's module node, App.dll.
      Assert.Equal("App.dll", System.Xml.Linq.XDocument.Load(file).Root.Elements().Single().Attribute("Name").Value);
      // With no path chosen in the dialog, Save still returns null.
      dialogs.Answer = null;
      Assert.Null(Save());

      var (t1, t2) = (new UnitTestElement("Fixture.T1", project), new UnitTestElement("Fixture.T2", project));
      var fixture = new UnitTestElement("Fixture", project, t1, t2);
      var session = new RiderUnitTestSessionDescriptor(new UnitTestSession(shell.Lifetime, "S", fixture));
      var model = new TreeModel();
      // Node id 1 in the session tree maps to the fixture, which holds both tests, so selecting id
      // 1 later selects T1 and T2.
      session.TreeHost.Add(1, new TreeModelNode(model, fixture, new TreeModelNode(model, t1), new TreeModelNode(model, t2)));
      // Changes the front end would make are run through the shell's dispatcher.
      void OnMain(Action action) => shell.Threading.Dispatcher.Invoke("front end", action);

      OnMain(() => solution.GetComponent<RiderUnitTestSessionConductor>().ActiveSession.Value = session);
      // Making a session active doesn't change the group while the statistics type is still Total.
      Assert.Equal("Total", groups.ActiveGroup);
      OnMain(() => browser.StatisticsType.Value = RdDotCoverCoverageTreeStatisticsType.Session);
      Assert.Equal("Session S", groups.ActiveGroup);
      OnMain(() => browser.StatisticsType.Value = RdDotCoverCoverageTreeStatisticsType.SelectedTests);
      // The selected-tests group is filled in later, so the test polls until ActiveElements is
      // set; with nothing selected, the list is empty.
      Assert.True(Shell.WaitFor(() => groups.ActiveElements != null));
      Assert.Empty(groups.ActiveElements);
      OnMain(() => session.RdSession.TreeDescriptor.SelectedNodes.Value = new System.Collections.Generic.List<int> {1});
      // Selecting the fixture node yields its two child tests rather than the fixture itself.
      Assert.True(Shell.WaitFor(() => groups.ActiveElements?.Length == 2));
      Assert.Equal("Selected in S", groups.ActiveGroup);
      Assert.Equal(new[] {"Fixture.T1", "Fixture.T2"}, groups.ActiveElements.Select(id => id.Id));
    }
  }
}
