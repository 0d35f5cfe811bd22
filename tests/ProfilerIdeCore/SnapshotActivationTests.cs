/*
 * Checks how ISnapshotActivator treats repeated and invalid activations. Two stored snapshots are
 * activated, then the first again, then a missing file. The assertions show that each snapshot is
 * opened and counted in SnapshotStatistics once, and a repeat activation goes to
 * RemoteInstancesManager instead. A missing file gets a message box and no count.
 */
using System.IO;
using System.Linq;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.ProjectModel;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdeCore
{
  [Collection(nameof(MessageBox))]
  public class SnapshotActivationTests
  {
    [Fact]
    public void ASnapshotOpensOnceAndIsReusedAfterwards()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var snapshots = SnapshotListTests.StoreWithSnapshots(shell, store, 2);
      var solution = shell.OpenSolution(new Solution(store.Combine("A.sln"), new IProject[0]));
      var activator = solution.GetComponent<ISnapshotActivator>();

      activator.Activate(snapshots[0], SnapshotOpeningScenario.SnapshotList);
      activator.Activate(snapshots[1].Path, SnapshotOpeningScenario.OpenFromDialog);
      // Reactivating snapshots[0], which is already open, goes to the running instance: the active
      // snapshot stays at snapshots[1] and no open reason is added.
      activator.Activate(snapshots[0], SnapshotOpeningScenario.SnapshotList);

      var active = solution.GetComponent<IActiveSnapshotComponentTracker>().Value;
      Assert.Equal(snapshots[1].Path, active.Snapshot);
      Assert.Null(active.PresentableName);
      Assert.Equal(new[] {snapshots[0].Path}, shell.Get<RemoteInstancesManager>().Activated);
      Assert.Equal(new[] {"SnapshotList", "OpenFromDialog"}, shell.Get<SnapshotStatistics>().OpenReasons.Select(r => r.Second));

      var missing = store.Combine("missing.dtp");
      // The missing file shows a not-supported message and leaves the statistics at two entries.
      activator.Activate(missing, SnapshotOpeningScenario.OpenFromDialog);
      Assert.Equal(2, shell.Get<SnapshotStatistics>().OpenReasons.Count);
      Assert.Contains("not supported", MessageBox.Shown.Last());
    }
  }
}
