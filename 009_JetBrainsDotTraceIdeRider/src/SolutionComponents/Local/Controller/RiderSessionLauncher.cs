/*
 * Launches profiling sessions and tracks them until they end. StartNewSession creates a folder in
 * the session storage, wraps it in a controller for the configuration, and subscribes to session
 * creation and finish before handing the controller to the profiler launcher. On creation the
 * session is registered, and on finish it is closed by its folder; both steps run through the
 * threading component and are bounded by the component lifetime. A flag that starts as true tells
 * whether profiling may start.
 */
using JetBrains.Application.Threading;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  /// <summary>
  /// Starts profiling sessions of the solution: each gets a folder in the store, is launched through
  /// the profiler and, once the profiled process connects, is registered with the sessions until it
  /// finishes.
  /// </summary>
  [SolutionComponent]
  public class RiderSessionLauncher : ICanStartProfiling, ICanStartProfilingFacade, ISessionErrorsHandler
  {
    private readonly ILogger myLogger = Logger.GetLogger<RiderSessionLauncher>();
    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
    private readonly SessionStorage mySessionStorage;
    private readonly SessionsCollection mySessions;
    private readonly ProfilerLauncher myLauncher;
    /// <summary>
    /// Starts as true; SetCanStart changes it, and CanStartProvider exposes it to observers.
    /// </summary>
    private readonly IDataController<bool> myCanStart = DataProviders.Create(true);

    public RiderSessionLauncher(Lifetime lifetime, IThreading threading, SessionStorage sessionStorage,
      SessionsCollection sessions, ProfilerLauncher launcher)
    {
      myLifetime = lifetime;
      myThreading = threading;
      mySessionStorage = sessionStorage;
      mySessions = sessions;
      myLauncher = launcher;
    }

    public bool CanStart() => myCanStart.Value;

    public IDataProvider<bool> CanStartProvider => myCanStart;

    public void SetCanStart(bool enabled) => myCanStart.Value = enabled;

    public void StartNewSession(ProfileConfiguration configuration, RiderDotTraceHost host)
    {
      var folder = mySessionStorage.CreateSessionFolder(this);
      var controller = new CoreEventsControlled(new CurrentSessionTracker(myThreading, folder, this), configuration);
      // Subscribing before Launch means events raised while launching are not missed. Both
      // handlers go through ExecuteOrQueue and stop with the component lifetime.
      controller.SessionCreated.Advise(myLifetime, session =>
        myThreading.ExecuteOrQueue(myLifetime, "RiderSessionLauncher.SessionCreated", () => mySessions.RegisterSession(session)));
      // A finished session is found again by its session folder.
      controller.SessionFinished.Advise(myLifetime, session =>
        myThreading.ExecuteOrQueue(myLifetime, "RiderSessionLauncher.SessionFinished", () => mySessions.FinishSession(session.SessionFolder)));
      myLauncher.Launch(configuration, controller);
    }

    public void FailedProfile(System.Exception e) => myLogger.Error(e, "Profiling failed");

    /// <summary>
    /// Shows the path of the snapshot that stayed outside the store.
    /// </summary>
    public void MoveToStorageFailed(string originalPath) => MessageBox.ShowError("The snapshot could not be moved to the store: " + originalPath, "Performance Profiler");
  }
}
