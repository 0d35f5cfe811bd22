/*
 * Implements IProfilerResultsHandler by forwarding each callback to a delegate supplied at
 * construction. Every delegate is optional: a callback whose delegate is null does nothing. With
 * named arguments a caller can react to, say, only finished snapshots and ignore the rest.
 */
using System;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Profile;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class DelegateResultHandler : IProfilerResultsHandler
  {
    private readonly Action<AlertEventArgs> myHostAlert;
    private readonly Action<AlertEventArgs, int, string> myCoreAlert;
    private readonly Action<CoreIdentity, ProfileeProcessInfo> myCoreConnected;
    private readonly Action<LogDoneEventArgs, ProfileeProcessInfo> myLogDone;
    private readonly Action<SnapshotDoneEventArgs, ProfileeProcessInfo> mySnapshotDone;
    private readonly Action<ExitCodeGetter> myProfilingFinished;

    /// <summary>
    /// All parameters default to null, so new DelegateResultHandler(snapshotDone: h) builds a
    /// handler that forwards only OnSnapshotDone to h.
    /// </summary>
    public DelegateResultHandler(Action<AlertEventArgs> hostAlert = null, 
      Action<AlertEventArgs, int, string> coreAlert = null,
      Action<CoreIdentity, ProfileeProcessInfo> coreConnected = null,
      Action<LogDoneEventArgs, ProfileeProcessInfo> logDone = null, 
      Action<SnapshotDoneEventArgs, ProfileeProcessInfo> snapshotDone = null, 
      Action<ExitCodeGetter> profilingFinished = null)
    {
      myHostAlert = hostAlert;
      myCoreAlert = coreAlert;
      myCoreConnected = coreConnected;
      myLogDone = logDone;
      mySnapshotDone = snapshotDone;
      myProfilingFinished = profilingFinished;
    }

    public void OnHostAlert(AlertEventArgs args)
    {
      // The null-conditional call makes an unset delegate a no-op rather than a
      // NullReferenceException; the other callbacks follow the same pattern.
      myHostAlert?.Invoke(args);
    }

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {
      myCoreAlert?.Invoke(args, processId, executable);
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myCoreConnected?.Invoke(coreIdentity, profileeProcessInfo);
    }

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
      myLogDone?.Invoke(args, processInfo);
    }

    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
      mySnapshotDone?.Invoke(args, processInfo);
    }

    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myProfilingFinished?.Invoke(exitCodeGetter);
    }
  }
}
