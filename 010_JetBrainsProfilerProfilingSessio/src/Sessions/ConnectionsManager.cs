/*
 * Tracks the live profiling cores of a host subscription and turns their connection and
 * measure-state changes into coarse events. The constructor walks the subscription's connections:
 * each added core goes to OnCoreAdded, and the item's lifetime is given an action that runs
 * OnCoreRemoved when that connection goes away. OnCoreStateChanged sorts each transition into
 * started, finished or dropped, and records the new state in myLiveCoresStates, which the query
 * methods read. Removal forces a transition to INACTIVE first, then ends and forgets the core's
 * lifetime and state. CoreStateChanged, ConnectionRemoved and ConnectionsChanged are posted
 * through IThreading.ExecuteOrQueue, while the start, finish and drop events fire on the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public partial class ConnectionsManager
  {
    /// <summary>
    /// Signature of the events that carry a single core: ProfileStarted, ProfileFinished,
    /// ProfileDropped, ConnectionAdded and ConnectionRemoved.
    /// </summary>
    public delegate void CoreAddedOrRemovedDelegate(ICoreHostProfile core);
    public delegate void CoreStateChangedDelegate(ICoreHostProfile core, MeasureCoreHostProfileStates oldState, MeasureCoreHostProfileStates newState);
    
    public ConnectionsManager(Lifetime lifetime, IThreading threading, IHostProfileSubscription subscription)
    {
      myLifetime = lifetime;
      myThreading = threading;
      // x is the lifetime of one connection item, so the removal action registered on it pairs
      // each OnCoreAdded with exactly one OnCoreRemoved for the same core.
      subscription.Connections.ForEachItemFreeThreaded(lifetime, (x, core) =>
      {
        OnCoreAdded(core);
        x.AddAction(() => OnCoreRemoved(core));
      });

      Logger.Info("Subscription done");
    }

    /// <summary>
    /// Each event starts with an empty handler, so raising it needs no null check even when nothing
    /// has subscribed.
    /// </summary>
    public event Action ConnectionsChanged = () => {};   
    public event CoreAddedOrRemovedDelegate ProfileStarted = hp => {};
    public event CoreAddedOrRemovedDelegate ProfileFinished = hp => {};
    public event CoreAddedOrRemovedDelegate ProfileDropped = hp => {};
    public event CoreAddedOrRemovedDelegate ConnectionAdded = hostProfile => {};
    public event CoreAddedOrRemovedDelegate ConnectionRemoved = hostProfile => {};
    public event CoreStateChangedDelegate CoreStateChanged = (core, oState, nState) => { };

    /// <summary>
    /// Applies the predicate to the last recorded state of every live core, and returns true when
    /// no cores are live.
    /// </summary>
    public bool AllCoresStates(Predicate<MeasureCoreHostProfileStates> what)
    {
      return myLiveCoresStates.Keys.All(core => what(myLiveCoresStates[core]));
    }
    
    public bool AllCores(Predicate<IMeasureCoreHostProfile> what)
    {
      return myLiveCoresStates.Keys.All(core => what(core));
    }
    
    /// <summary>
    /// Linear scan over live cores; GetCoreGuid uses the same process-id match, returns the first
    /// match, and returns null when none matches.
    /// </summary>
    public bool ContainsCore(int processId)
    {
      return myLiveCoresStates.Keys.Any(core => core.ProfileeProcessInfo.ProcessId == processId);
    }

    public Guid? GetCoreGuid(int processId)
    {
      var core = myLiveCoresStates.Keys.FirstOrDefault(c => c.ProfileeProcessInfo.ProcessId == processId);
      return core?.CoreIdentity.CoreGuid;
    }

    private void OnCoreRemoved(ICoreHostProfile core)
    {
      if (!(core is IMeasureCoreHostProfile perfCore))
        return;

      void Executed()
      {
        ConnectionRemoved(perfCore);
        ConnectionsChanged();
      }

      Logger.Info($"---Removed Core [{core.CoreIdentity.ProcessGuid}] with state {perfCore.MeasureState.Value}");

      // The forced INACTIVE transition must run before the entries are removed: OnCoreStateChanged
      // writes the new state back into myLiveCoresStates, so doing it afterwards would re-add the
      // core. From RUNNING or PAUSED it also raises ProfileDropped.
      if (perfCore.MeasureState.Value != MeasureCoreHostProfileStates.INACTIVE)
      {
        OnCoreStateChanged(perfCore, perfCore.MeasureState.Value, MeasureCoreHostProfileStates.INACTIVE);
      }
      myCoreLifetimes[perfCore].Terminate();
      myCoreLifetimes.Remove(perfCore);
      myLiveCoresStates.Remove(perfCore);

      // ConnectionRemoved and then ConnectionsChanged are queued after the bookkeeping, so
      // handlers no longer find the core through the query methods.
      myThreading.ExecuteOrQueue("CoreRemoved", Executed);
    }

    private void OnCoreStateChanged(ICoreHostProfile core, MeasureCoreHostProfileStates oldState,
                                    MeasureCoreHostProfileStates newState)
    {
      if (!(core is IMeasureCoreHostProfile perfCore))
        return;
      
      Logger.Info($"+/-OnCoreStateChanged, pid={core.ProfileeProcessInfo.ProcessId} : state {oldState}->{newState}");

      // Example transitions: INACTIVE to RUNNING raises ProfileStarted; PAUSED to RUNNING raises
      // nothing, since both count as active; RUNNING to COMPLETED raises ProfileFinished; PAUSED
      // to DISCONNECTED raises ProfileDropped. Any other transition raises none of the three.
      if ((newState == MeasureCoreHostProfileStates.RUNNING || newState == MeasureCoreHostProfileStates.PAUSED) &&
          oldState != MeasureCoreHostProfileStates.RUNNING &&
          oldState != MeasureCoreHostProfileStates.PAUSED)
      {
        ProfileStarted(core);
      }
      else if ((oldState == MeasureCoreHostProfileStates.RUNNING || oldState == MeasureCoreHostProfileStates.PAUSED) &&
               (newState == MeasureCoreHostProfileStates.COMPLETED ||
                newState == MeasureCoreHostProfileStates.NO_RETURN_TO_MANAGED))
      {
        ProfileFinished(core);
      }
      else if ((oldState == MeasureCoreHostProfileStates.RUNNING || oldState == MeasureCoreHostProfileStates.PAUSED) &&
               (newState == MeasureCoreHostProfileStates.DISCONNECTED ||
                newState == MeasureCoreHostProfileStates.INACTIVE))
      {
        ProfileDropped(core);
      }

      // A repeated state is not reported and leaves the stored state unchanged. Otherwise the
      // event is queued, but the dictionary is updated right away.
      if (oldState != newState)
      {
        myThreading.ExecuteOrQueue("CoreStateChanged", () => CoreStateChanged(core, oldState, newState));
        myLiveCoresStates[perfCore] = newState;
      }
    }

    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
    private readonly Dictionary<IMeasureCoreHostProfile, MeasureCoreHostProfileStates> myLiveCoresStates = new Dictionary<IMeasureCoreHostProfile, MeasureCoreHostProfileStates>();
    private static readonly ILogger Logger = JetBrains.Util.Logging.Logger.GetLogger(typeof(ConnectionsManager));
  }
}
