/*
 * Drives the active profiling session: it starts new sessions, exposes their data, handles
 * profiler results, and signals session creation, session end and finished snapshots.
 */
using JetBrains.DataFlow;
using JetBrains.Profiler.Host;
using JetBrains.ProfilingInstance;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions;

public interface ICurrentSessionController : IProfilerResultsHandler
{
  void StartNewSession();
  ISignal<SessionData> SessionCreated { get; }
  ISignal<SessionData> SessionFinished { get; }
  ISignal<Pair<Artefact, ProfileeProcessInfo>> SnapshotDone { get; }
  SessionData Data { get; }
}
