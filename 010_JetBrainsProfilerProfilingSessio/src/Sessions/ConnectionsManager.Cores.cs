using JetBrains.DataFlow;
using JetBrains.Profiler.Profile;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public partial class ConnectionsManager
  {
    /// <summary>
    /// Starts tracking a measuring core as INACTIVE and follows its state from then on; the current
    /// state arrives at once, as a change from INACTIVE.
    /// </summary>
    private void OnCoreAdded(ICoreHostProfile core)
    {
      if (!(core is IMeasureCoreHostProfile perfCore))
        return;

      Logger.Info($"+++Added Core [{core.CoreIdentity.ProcessGuid}] with state {perfCore.MeasureState.Value}");
      myLiveCoresStates[perfCore] = MeasureCoreHostProfileStates.INACTIVE;
      perfCore.MeasureState.Change.Advise_HasNew(myLifetime,
        args => OnCoreStateChanged(perfCore, args.HasOld ? args.Old : MeasureCoreHostProfileStates.INACTIVE, args.New));

      myThreading.ExecuteOrQueue("CoreAdded", () =>
      {
        ConnectionAdded(perfCore);
        ConnectionsChanged();
      });
    }
  }
}
