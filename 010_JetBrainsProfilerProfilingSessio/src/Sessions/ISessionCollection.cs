/*
 * Tracks registered profiling sessions as an observable collection, with signals for registration
 * and removal and a flag for whether any exists.
 */
using JetBrains.DataFlow;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ISessionCollection
  {
    ISignal<SessionData> OnRegister { get; }
    ISignal<SessionData> OnUnregister { get; }
    ICollectionEvents<SessionData> Sessions { get; }
    bool TryDeleteSession(SessionData session);
    IProperty<bool> HasRegisteredSession { get; }
  }
}
