/*
 * Links profiler host callbacks to a CurrentSessionTracker and republishes the results as signals,
 * so that a session's lifetime follows core events. The first core connection starts a session
 * when none is active. Each connected process is recorded in that session. Each finished snapshot
 * becomes an artefact fired through SnapshotDone. OnProfilingFinished finishes the session and
 * fires SessionFinished. Alert and log callbacks are accepted but do nothing.
 */
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class CoreEventsControlled : ICurrentSessionController, IProfilerResultsHandler
  {
    private readonly ILogger myLogger = Logger.GetLogger(typeof(CoreEventsControlled));

    public CoreEventsControlled(CurrentSessionTracker tracker, ProfileConfiguration config)
    {
      myTracker = tracker;
      myConfig = config;
      // The signals are created once here and fired from the callbacks below. Subscribers must
      // connect before the matching callbacks arrive.
      SnapshotDone = new Signal<Pair<Artefact, ProfileeProcessInfo>>("CoreEventsControlled.SnapshotDone");
      SessionFinished = new Signal<SessionData>("CoreEventsControlled.SessionFinished");
      SessionCreated = new Signal<SessionData>("CoreEventsControlled.SessionCreated");
    }

    public ISignal<SessionData> SessionCreated { get; }
    public ISignal<SessionData> SessionFinished { get; }
    public ISignal<Pair<Artefact, ProfileeProcessInfo>> SnapshotDone { get; }

    /// <summary>
    /// Throws ApplicationException rather than returning null when no session exists.
    /// </summary>
    public SessionData Data
    {
      get
      {
        if (!myTracker.HasActiveSession)
          throw new System.ApplicationException("Unable to access session data when the session is not active");
        return myTracker.Data;
      }
    }

    public void OnHostAlert(AlertEventArgs args)
    {}

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {}

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {}

    /// <summary>
    /// CreateArtefact moves the snapshot into the session store and throws if the arguments are
    /// null or no session exists, in which case SnapshotDone is not fired.
    /// </summary>
    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnSnapshotDone");
      var artefact = myTracker.CreateArtefact(args, profileeProcessInfo);
      SnapshotDone.Fire(Pair.Of(artefact, profileeProcessInfo));
    }

    public void StartNewSession()
    {
      myLogger.Verbose("StartNewSession");
      // Does nothing when a session is already active, so repeated calls reuse the current session
      // instead of replacing it.
      if (!myTracker.HasActiveSession)
        SessionCreated.Fire(myTracker.StartNewSession(myConfig));
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnCoreConnected");
      // Makes sure a session exists before the tracker records the process, since recording needs
      // a current session.
      if (!myTracker.HasActiveSession)
        StartNewSession();

      myTracker.AddProfiledProcess(coreIdentity.ProcessGuid, profileeProcessInfo.Executable);
    }

    public virtual void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myLogger.Verbose("OnProfilingFinished");
      // FinishCurrentSession returns null when no session was ever started, and SessionFinished is
      // then not fired.
      var session = myTracker.FinishCurrentSession();
      if (session != null)
        SessionFinished.Fire(session);
    }

    private readonly CurrentSessionTracker myTracker;
    private readonly ProfileConfiguration myConfig;
  }
}
