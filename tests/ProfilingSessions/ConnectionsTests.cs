/*
 * Checks the two listeners of a HostProfileSubscription. ConnectionsManager turns each
 * connection's measure-state changes into started, finished and dropped events and answers lookups
 * by process id. SnapshotsDownloadEvents relays a core's operation progress. Both tests drive the
 * subscription directly by adding and removing MeasureCoreHostProfile objects and setting their
 * states.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Threading;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class ConnectionsTests
  {
    [Fact]
    public void CoreStatesBecomeStartedFinishedAndDropped()
    {
      using var shell = new Shell(Shell.NewFolder());
      var subscription = new HostProfileSubscription(shell.Lifetime);
      var manager = new ConnectionsManager(shell.Lifetime, shell.Get<IThreading>(), subscription);
      var events = new List<string>();
      manager.ProfileStarted += core => events.Add("started " + core.ProfileeProcessInfo.ProcessId);
      manager.ProfileFinished += core => events.Add("finished " + core.ProfileeProcessInfo.ProcessId);
      manager.ProfileDropped += core => events.Add("dropped " + core.ProfileeProcessInfo.ProcessId);
      var first = NewCore(11);
      var second = NewCore(12);

      subscription.Connections.Add(first);
      subscription.Connections.Add(second);
      // Lookups key on process id; an id that was never added gives a null core guid.
      Assert.True(manager.ContainsCore(11));
      Assert.Equal(first.CoreIdentity.CoreGuid, manager.GetCoreGuid(11));
      Assert.Null(manager.GetCoreGuid(13));
      // As the expected list shows, RUNNING raises started, PAUSED raises nothing, and COMPLETED
      // raises finished.
      first.MeasureState.Value = MeasureCoreHostProfileStates.RUNNING;
      first.MeasureState.Value = MeasureCoreHostProfileStates.PAUSED;
      first.MeasureState.Value = MeasureCoreHostProfileStates.COMPLETED;
      second.MeasureState.Value = MeasureCoreHostProfileStates.RUNNING;
      // One core still RUNNING is enough to make the all-cores check false.
      Assert.False(manager.AllCoresStates(state => state == MeasureCoreHostProfileStates.COMPLETED));
      // A removed connection leaves the lookups at once, and its later DISCONNECTED state raises
      // dropped rather than finished.
      subscription.Connections.Remove(second);
      Assert.False(manager.ContainsCore(12));
      second.MeasureState.Value = MeasureCoreHostProfileStates.DISCONNECTED;

      Assert.Equal(new[] {"started 11", "finished 11", "started 12", "dropped 12"}, events);
    }

    [Fact]
    public void DownloadProgressIsPassedOn()
    {
      using var shell = new Shell(Shell.NewFolder());
      var subscription = new HostProfileSubscription(shell.Lifetime);
      var downloads = new SnapshotsDownloadEvents(shell.Lifetime, subscription);
      var events = new List<string>();
      downloads.SnapshotStarted += core => events.Add("start");
      downloads.SnapshotStateChanged += (core, progress) => events.Add("progress " + progress);
      downloads.SnapshotFinished += core => events.Add("finish");
      downloads.QueueEnded += () => events.Add("queue ended");
      var core = NewCore(21);
      subscription.Connections.Add(core);

      // Start, a 0.5 progress step and Finish come out in order, and finishing the only download
      // also raises the queue end.
      core.Operation.Fire(new OperationEventArgs(StartProgressFinish.Start));
      core.Operation.Fire(new OperationEventArgs(StartProgressFinish.Progress, 0.5));
      core.Operation.Fire(new OperationEventArgs(StartProgressFinish.Finish));

      Assert.Equal(new[] {"start", "progress 0.5", "finish", "queue ended"}, events);
    }

    /// <summary>
    /// Each core gets fresh random guids, so only the process id tells cores apart in the events.
    /// </summary>
    private static MeasureCoreHostProfile NewCore(int processId) =>
      new MeasureCoreHostProfile(new CoreIdentity(Guid.NewGuid(), Guid.NewGuid()), new ProfileeProcessInfo(processId, "p.exe", null));
  }
}
