/*
 * Follows a profiling session from its first core connection to its saved index, through two
 * controllers that sit between the profiler's results handler and a CurrentSessionTracker.
 * CoreEventsControlled finishes the session when profiling finishes. LifetimeControlled waits for
 * its session lifetime, which LifetimeTerminator ends once the profiler lifetime terminates. Both
 * write into a folder from SessionStorage, and the first test reloads that folder with
 * SessionData.LoadSession.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProfilingInstance;
using JetBrains.Util;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class CurrentSessionTests
  {
    /// <summary>
    /// A bare run configuration holding only its kind, used where processes and modules are not
    /// checked.
    /// </summary>
    private static readonly ProfileConfiguration ourConfig = new ProfileConfiguration("<Run Kind=\"StandaloneApp\" />");
    /// <summary>
    /// Carries its own process guid and a module list. The checks below show that the saved index
    /// lists the connected core's process guid instead, and that the loaded session reports no
    /// module from that filter set.
    /// </summary>
    private static readonly ProfileConfiguration ourConfigWithItsOwnProcess = new ProfileConfiguration(
      $"<Run Kind=\"StandaloneApp\"><Process Guid=\"{Guid.NewGuid()}\" Executable=\"target.exe\" /><Modules><Module>filtered.dll</Module></Modules></Run>");

    [Fact]
    public void CoreEventsMakeASessionWithItsSnapshots()
    {
      var root = Shell.NewFolder();
      using var shell = Shell.WithStore(root, root);
      var errors = new RecordingErrorsHandler();
      var folder = shell.Get<SessionStorage>().CreateSessionFolder(errors);
      var controller = new CoreEventsControlled(new CurrentSessionTracker(shell.Get<IThreading>(), folder, errors), ourConfigWithItsOwnProcess);
      // The handler forwards only these three events, giving the controller the same interface the
      // profiler calls.
      IProfilerResultsHandler handler = new DelegateResultHandler(coreConnected: controller.OnCoreConnected,
        snapshotDone: controller.OnSnapshotDone, profilingFinished: controller.OnProfilingFinished);
      var created = 0;
      var finished = 0;
      Artefact done = null;
      controller.SessionCreated.Advise(Lifetime.Eternal, s => created++);
      controller.SessionFinished.Advise(Lifetime.Eternal, s => finished++);
      controller.SnapshotDone.Advise(Lifetime.Eternal, p => done = p.First);

      var process = new ProfileeProcessInfo(7, "app.exe", "app.exe -x");
      var processGuid = Guid.NewGuid();
      // Two cores of one process connect; the session is still created once and its index lists
      // the process guid once.
      handler.OnCoreConnected(new CoreIdentity(processGuid, Guid.NewGuid()), process);
      handler.OnCoreConnected(new CoreIdentity(processGuid, Guid.NewGuid()), process);
      var snapshot = root.Combine("out.dtp");
      File.WriteAllText(snapshot.FullPath, "snapshot");
      // The snapshot is moved into the session folder, so the original file is gone afterwards.
      handler.OnSnapshotDone(new SnapshotDoneEventArgs(snapshot), process);
      handler.OnProfilingFinished(() => 0);

      Assert.Equal(1, created);
      Assert.Equal(1, finished);
      Assert.Equal(folder, done.Path.Parent);
      Assert.False(snapshot.ExistsFile);
      // Artifacts and the index are written on the shell's threads, so the test waits for them to
      // go idle before reading.
      shell.Threading.WaitUntilIdle();
      Assert.Equal(new[] {done}, controller.Data.Artifacts);
      var index = new XmlDocument();
      index.Load(controller.Data.SessionIndex.FullPath);
      Assert.Equal(new[] {processGuid.ToString()}, index.DocumentElement.SelectNodes("Process").Cast<XmlElement>().Select(e => e.GetAttribute("Guid")));
      // The reloaded session is not started and takes its process name and command line from the
      // connected process info.
      var loaded = SessionData.LoadSession(shell.Get<IThreading>(), folder);
      Assert.False(loaded.IsStarted.Value);
      Assert.Equal("app.exe", loaded.ProcessName);
      Assert.False(loaded.ContainsModuleFrom(new System.Collections.Generic.HashSet<string> {"filtered.dll"}));
      Assert.Equal("StandaloneApp", ((XmlElement) loaded.Configuration.Xml).GetAttribute("Kind"));
      Assert.Equal(new[] {"app.exe -x"}, loaded.Artifacts.Select(a => a.CommandLine));
    }

    [Fact]
    public void ALifetimeControlledSessionEndsWithTheProfiler()
    {
      var root = Shell.NewFolder();
      using var shell = Shell.WithStore(root, root);
      var threading = shell.Get<IThreading>();
      var errors = new RecordingErrorsHandler();
      var sessionLifetime = new LifetimeDefinition();
      var controller = new LifetimeControlled(sessionLifetime.Lifetime,
        new CurrentSessionTracker(threading, shell.Get<SessionStorage>().CreateSessionFolder(errors), errors));
      controller.SetProfileConfiguration(ourConfig);
      SessionData finished = null;
      controller.SessionFinished.Advise(Lifetime.Eternal, s => finished = s);
      var profiler = new LifetimeDefinition();
      // Ties the session lifetime to the profiler lifetime: terminating the profiler ends the
      // session on the shell's threads.
      new LifetimeTerminator(sessionLifetime, threading).BeforeProfilingStarted(profiler.Lifetime, new HostProfileSubscription(profiler.Lifetime));

      controller.OnCoreConnected(new CoreIdentity(Guid.NewGuid(), Guid.NewGuid()), new ProfileeProcessInfo(8, "svc.exe", null));
      // For this controller, finishing profiling does not finish the session; only terminating the
      // profiler lifetime does.
      controller.OnProfilingFinished(() => 0);
      Assert.Null(finished);
      profiler.Terminate();
      shell.Threading.WaitUntilIdle();
      Assert.Same(controller.Data, finished);
      Assert.False(finished.IsStarted.Value);
    }
  }
}
