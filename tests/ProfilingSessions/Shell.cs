/*
 * Builds a component container from the assemblies under test, with its own settings store and
 * lifetime, so each test gets a fresh shell that it disposes of. WithStore sets the snapshot store
 * through a first shell, then starts a second shell on the same settings, so the returned shell
 * starts with the store already set. The static helpers poll conditions and make temporary
 * folders, and OnMainThread runs code through the shell's threading.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.Application.Components;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace Tests.ProfilingSessions
{
  internal sealed class Shell : IDisposable
  {
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public Shell(FileSystemPath root, SettingsStore settings = null)
    {
      Settings = settings ?? new SettingsStore();
      Container = new ComponentContainer(myLifetime.Lifetime, new[] {typeof(IThreading).Assembly, typeof(SessionData).Assembly, typeof(ISessionRemover).Assembly,
          typeof(JetBrains.DotTrace.Ide.Rider.RiderHostUI).Assembly},
        Settings, new AnyProductSettingsLocation(root.Combine("settings")));
      Threading = Container.GetComponent<ShellThreading>();
      // Waiting for idle lets components finish their startup work before a test uses them.
      Threading.WaitUntilIdle();
    }

    public ComponentContainer Container { get; }
    public SettingsStore Settings { get; }
    public ShellThreading Threading { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;

    public static Shell WithStore(FileSystemPath root, FileSystemPath store)
    {
      var settings = new SettingsStore();
      // This shell only writes the store folder into the shared settings and is disposed before
      // the returned shell is created.
      using (var options = new Shell(root, settings))
        options.Container.GetComponent<SessionStorage>().SnapshotStorageFolder.Value = store;
      return new Shell(root, settings);
    }

    public T Get<T>() => Container.GetComponent<T>();

    public ComponentContainer OpenSolution(ISolution solution, Lifetime? lifetime = null) =>
      Container.CreateChild(lifetime ?? Lifetime, typeof(SolutionComponentAttribute), solution);

    /// <summary>
    /// Runs the action through the shell threading and blocks until it ends, rethrowing its
    /// exception on the caller. After 10 seconds it stops waiting and returns.
    /// </summary>
    public void OnMainThread(Action action)
    {
      Exception error = null;
      using (var done = new ManualResetEventSlim())
      {
        Threading.ExecuteOrQueue("test", () =>
        {
          try { action(); }
          catch (Exception e) { error = e; }
          finally { done.Set(); }
        });
        done.Wait(TimeSpan.FromSeconds(10));
      }
      if (error != null)
        throw error;
    }

    public static bool WaitFor(Func<bool> condition)
    {
      // Polls every 20 ms for up to 5 seconds, then checks once more, so a condition that turns
      // true right at the deadline still passes.
      var deadline = DateTime.UtcNow.AddSeconds(5);
      while (!condition() && DateTime.UtcNow < deadline)
        Thread.Sleep(20);
      return condition();
    }

    public static FileSystemPath NewFolder()
    {
      // A fresh guid name under the temp path keeps tests from sharing folders.
      var path = Path.Combine(Path.GetTempPath(), "sessions-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return FileSystemPath.Parse(path);
    }

    public void Dispose() => myLifetime.Terminate();
  }

  internal sealed class RecordingErrorsHandler : ISessionErrorsHandler
  {
    /// <summary>
    /// Keeps the last path passed to MoveToStorageFailed; failed profiles are ignored.
    /// </summary>
    public string NotMoved;
    public void FailedProfile(Exception e) { }
    public void MoveToStorageFailed(string originalPath) => NotMoved = originalPath;
  }
}
