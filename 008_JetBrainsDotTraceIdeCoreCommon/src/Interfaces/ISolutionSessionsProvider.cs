/*
 * Exposes the profiling sessions as an observable list that raises change events.
 */
using JetBrains.DataFlow;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface ISolutionSessionsProvider
  {
    IListEvents<SessionData> Sessions { get; }
  }
}
