using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public partial class ConnectionsManager
  {
    private readonly Dictionary<IMeasureCoreHostProfile, LifetimeDefinition> myCoreLifetimes = new Dictionary<IMeasureCoreHostProfile, LifetimeDefinition>();

    /// <summary>
    /// Starts tracking a measuring core as INACTIVE and follows its state until it is removed; the current
    /// state arrives at once, as a change from INACTIVE.
    /// </summary>
    private void OnCoreAdded(ICoreHostProfile core)
    {
      if (!(core is IMeasureCoreHostProfile perfCore))
        return;

      Logger.Info($"+++Added Core [{core.CoreIdentity.ProcessGuid}] with state {perfCore.MeasureState.Value}");
      myLiveCoresStates[perfCore] = MeasureCoreHostProfileStates.INACTIVE;
      var coreLifetime = myCoreLifetimes[perfCore] = myLifetime.CreateNested();
      perfCore.MeasureState.Change.Advise_HasNew(coreLifetime.Lifetime, args => OnCoreStateChanged(perfCore, myLiveCoresStates[perfCore], args.New));

      myThreading.ExecuteOrQueue("CoreAdded", () =>
      {
        ConnectionAdded(perfCore);
        ConnectionsChanged();
      });
    }
  }
}
