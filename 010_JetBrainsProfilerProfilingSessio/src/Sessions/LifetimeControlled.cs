/*
 * Links profiler callbacks to a CurrentSessionTracker like CoreEventsControlled, but ties the end
 * of a session to a Lifetime rather than to the profiler's finish callback. The first core
 * connection starts a session using the configuration given through SetProfileConfiguration.
 * Snapshots become artefacts fired through SnapshotDone. When the constructor's lifetime
 * terminates, the current session is finished and SessionFinished fires. OnProfilingFinished only
 * logs. The alert and log callbacks do nothing.
 */
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class LifetimeControlled : ICurrentSessionController, IProfilerResultsHandler
  {
    /// <summary>
    /// Protected so that subclasses, for example ones that override OnProfilingFinished, can work
    /// with the same tracker and configuration.
    /// </summary>
    protected readonly CurrentSessionTracker myTracker;
    protected ProfileConfiguration myConfig;
    private readonly ILogger myLogger = Logger.GetLogger(typeof(LifetimeControlled));

    public LifetimeControlled(Lifetime lifetime, CurrentSessionTracker tracker)
    {
      myTracker = tracker;
      SnapshotDone = new Signal<Pair<Artefact, ProfileeProcessInfo>>("LifetimeControlled.SnapshotDone");
      SessionFinished = new Signal<SessionData>("LifetimeControlled.SessionFinished");
      SessionCreated = new Signal<SessionData>("LifetimeControlled.SessionCreated");

      // Finishing happens only here. If no session was started, FinishCurrentSession returns null
      // and SessionFinished is not fired.
      lifetime.OnTermination(() =>
      {
        SessionData session = myTracker.FinishCurrentSession();
        if (session != null)
          SessionFinished.Fire(session);
      });
    }

    public ISignal<SessionData> SessionCreated { get; }
    public ISignal<SessionData> SessionFinished { get; }
    public ISignal<Pair<Artefact, ProfileeProcessInfo>> SnapshotDone { get; }

    public SessionData Data
    {
      get
      {
        if (!myTracker.HasActiveSession)
          throw new System.ApplicationException("Unable to access session data when the session is not active");
        return myTracker.Data;
      }
    }

    /// <summary>
    /// Must be called before a session starts: StartNewSession passes myConfig to the tracker,
    /// which calls ToXmlDocument on it. Changing it later affects only sessions started afterwards.
    /// </summary>
    public void SetProfileConfiguration(ProfileConfiguration config)
    {
      myConfig = config;
    }

    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnSnapshotDone");
      Artefact artefact = myTracker.CreateArtefact(args, profileeProcessInfo);
      SnapshotDone.Fire(Pair.Of(artefact, profileeProcessInfo));
    }

    public void StartNewSession()
    {
      myLogger.Verbose("StartNewSession");
      // Does nothing while a session is active, so only the configuration current at first start
      // is used.
      if (!myTracker.HasActiveSession)
        SessionCreated.Fire(myTracker.StartNewSession(myConfig));
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnCoreConnected");
      if (!myTracker.HasActiveSession)
        StartNewSession();

      myTracker.AddProfiledProcess(coreIdentity.ProcessGuid, profileeProcessInfo.Executable);
    }

    /// <summary>
    /// Virtual so a subclass can react to the profiler finishing. Here the session ends only when
    /// the lifetime ends.
    /// </summary>
    public virtual void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myLogger.Verbose("OnProfilingFinished");
    }

    public void OnHostAlert(AlertEventArgs args)
    {}

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {}

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {}
  }
}
