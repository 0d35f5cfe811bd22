/*
 * Tests the snapshot list view the plugin sends to the host. It covers the view's items, sorting,
 * live updates as sessions come and go, and the data rules that turn a selected row into the
 * snapshot actions' context. It also checks filtering by solution. Session writes snapshot files
 * of given sizes into a finished session and moves it into the watched store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Components;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Rider.Model;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdePlugin
{
  public class SnapshotListTests
  {
    private static void Session(Shell shell, FileSystemPath store, string name, params (string File, int Size)[] snapshots)
    {
      var folder = Shell.NewFolder().Combine(name);
      folder.CreateDirectory();
      var session = SessionData.CreateSession(shell.Threading, folder, null);
      foreach (var (file, size) in snapshots)
      {
        // Size counts ASCII characters, so a file of size 30 holds 30 bytes and shows as "30 B".
        File.WriteAllText(folder.Combine(file).FullPath, new string('x', size));
        session.AddSnapshot(folder.Combine(file), "/bin/App.exe");
      }
      session.Finish();
      Directory.Move(folder.FullPath, store.Combine(folder.Name).FullPath);
    }

    [Fact]
    public void TheStoresSnapshotsAreListedSortedAndSelectedForTheSnapshotActions()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      Session(shell, store, "dt_261201_100000", ("a.dtp", 30), ("b.dtp", 10));
      var host = StartProfilingTests.OpenSolution(shell, out var solution);
      var view = host.SnapshotsView.Value;
      Assert.True(Shell.WaitFor(() => view.Items.Count == 2));
      // Application is the process file name without folder or extension: /bin/App.exe shows as
      // App.
      Assert.Equal(new[] {"App"}, view.Items.Select(i => i.Application).Distinct());
      Assert.Equal(new[] {"Performance"}, view.Items.Select(i => i.SnapshotType).Distinct());
      // Ordering by length, then text, makes the comparison independent of the view's item order.
      Assert.Equal(new[] {"10 B", "30 B"}, view.Items.Select(i => i.SizeString).OrderBy(s => s.Length).ThenBy(s => s));

      // Sort key 3 orders by size: ascending gives 10 then 30, descending gives 30 then 10.
      // ViewToModelMap lists item indexes in display order.
      view.SortKeys.Value = new[] {new SortKey(3, OrderBy.Ascending)};
      Assert.Equal(new long[] {10, 30}, view.ViewToModelMap.Value.Select(i => view.Items[i].Size));
      view.SortKeys.Value = new[] {new SortKey(3, OrderBy.Descending)};
      Assert.Equal(new long[] {30, 10}, view.ViewToModelMap.Value.Select(i => view.Items[i].Size));

      // A session added later joins the current descending order, giving 30, 20, 10. Deleting the
      // first session's folder removes both of its rows.
      Session(shell, store, "dt_261201_110000", ("c.dtp", 20));
      Assert.True(Shell.WaitFor(() => view.Items.Count == 3 && view.ViewToModelMap.Value.Count == 3));
      Assert.Equal(new long[] {30, 20, 10}, view.ViewToModelMap.Value.Select(i => view.Items[i].Size));
      Directory.Delete(store.Combine("dt_261201_100000").FullPath, true);
      Assert.True(Shell.WaitFor(() => view.Items.Count == 1));

      var id = view.Items.Single().Id;
      // Selecting the remaining row's id plus an id no item has still gives copy-path enough
      // context, and it copies that row's path. A different control name or an empty selection
      // gives no rules.
      var rules = solution.GetComponent<SolutionDataRulesProvider>().GetDataRules(new BeControlConstant("SnapshotsList", new List<string> {id, "unknown"}));
      var context = new DataContext(solution).With(rules);
      var copy = new CopySnapshotPathToClipboardAction();
      Assert.True(copy.Update(context, new ActionPresentation(), () => false));
      copy.Execute(context, () => { });
      Assert.Equal(view.Items.Single().Path, shell.Get<Clipboard>().Text);
      Assert.Empty(solution.GetComponent<SolutionDataRulesProvider>().GetDataRules(new BeControlConstant("Other", new List<string> {id})));
      Assert.Empty(solution.GetComponent<SolutionDataRulesProvider>().GetDataRules(new BeControlConstant("SnapshotsList", new List<string>())));

      Assert.True(solution.GetComponent<ICanStartProfiling>().CanStart());
      // Disabling profiling on the host model turns the solution's can-start provider off.
      host.DisableProfiling.Value = true;
      Assert.False(solution.GetComponent<ICanStartProfiling>().CanStartProvider.Value);
    }

    [Fact]
    public void FilteringBySolutionListsOnlyTheSolutionsSnapshots()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      Session(shell, store, "dt_261201_100000", ("a.dtp", 30));
      var host = StartProfilingTests.OpenSolution(shell, out var solution);
      var view = host.SnapshotsView.Value;
      Assert.True(Shell.WaitFor(() => view.Items.Count == 1));

      // The only session is for /bin/App.exe, which the solution from StartProfilingTests does not
      // claim, so filtering empties the list. The choice is stored in the solution's filter
      // setting, and turning the filter off brings the row back.
      view.FilterBySolution.Value = true;
      Assert.True(Shell.WaitFor(() => view.Items.Count == 0));
      Assert.True(solution.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value);
      view.FilterBySolution.Value = false;
      Assert.True(Shell.WaitFor(() => view.Items.Count == 1));
    }
  }
}
