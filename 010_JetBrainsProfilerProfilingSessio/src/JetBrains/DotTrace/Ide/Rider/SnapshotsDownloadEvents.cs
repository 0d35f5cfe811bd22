/*
 * Raises download events for profiling snapshots by listening to each host connection's operation
 * signal for as long as that connection lives. Start, Progress and Finish notifications are routed
 * to the three private handlers. A shared set holds the started cores whose process id is
 * non-zero. When a finish leaves that set empty, QueueEnded fires, after SnapshotFinished has
 * already been raised for that core.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;

namespace JetBrains.DotTrace.Ide.Rider
{
  public class SnapshotsDownloadEvents
  {
    public delegate void SnapshotDownloadStartedDelegate(ICoreHostProfile core);

    public delegate void SnapshotDownloadFinishedDelegate(ICoreHostProfile core);

    public delegate void SnapshotStateChangedDelegate(ICoreHostProfile core, double progress);

    public delegate void CoreChangedDelegate();

    public event CoreChangedDelegate QueueEnded;

    /// <summary>
    /// These three events start with an empty handler, so the handlers below can call Invoke
    /// without a null check; QueueEnded has no default and is null-checked instead.
    /// </summary>
    public event SnapshotDownloadStartedDelegate SnapshotStarted = core => { };

    public event SnapshotDownloadFinishedDelegate SnapshotFinished = core => { };

    public event SnapshotStateChangedDelegate SnapshotStateChanged = (core, progress) => { };

    public SnapshotsDownloadEvents(Lifetime lifetime, IHostProfileSubscription host)
    {
      // Each connection's subscription is tied to that connection's lifetime, so its handler stops
      // receiving operations when the connection goes away.
      host.Connections.ForEachItemFreeThreaded(lifetime, (connectionLifetime, core) =>
      {
        core.Operation.Advise(connectionLifetime, args =>
        {
          switch (args.Action)
          {
            case StartProgressFinish.Start:
              AddProgressor(core.ProfileeProcessInfo.ProcessId, core);
              return;
            case StartProgressFinish.Progress:
              UpdateProgressor(core, args.Progress);
              return;
            case StartProgressFinish.Finish:
              RemoveProgressor(core);
              return;
            default:
              // Any action value other than the three handled ones throws, inside the signal
              // callback.
              throw new ArgumentOutOfRangeException();
          }
        });
      });
    }

    /// <summary>
    /// Because it is a HashSet, a repeated Start for the same core is stored once and one Finish
    /// clears it.
    /// </summary>
    private readonly ICollection<ICoreHostProfile> mySelectedProgressors = new HashSet<ICoreHostProfile>();

    private void AddProgressor(int processId, ICoreHostProfile core)
    {
      // A process id of 0 still raises SnapshotStarted but is never counted, so its Finish can end
      // the queue while it is not tracked.
      if (processId != 0)
        mySelectedProgressors.Add(core);
      SnapshotStarted.Invoke(core);
    }

    private void RemoveProgressor(ICoreHostProfile core)
    {
      mySelectedProgressors.Remove(core);
      SnapshotFinished.Invoke(core);
      // The check runs after SnapshotFinished, so listeners see the finish before QueueEnded;
      // removing a core that is not in the set still reaches this check.
      if (mySelectedProgressors.Count == 0)
        QueueEnded?.Invoke();
    }

    private void UpdateProgressor(ICoreHostProfile core, double progress)
    {
      SnapshotStateChanged?.Invoke(core, progress);
    }
  }
}
