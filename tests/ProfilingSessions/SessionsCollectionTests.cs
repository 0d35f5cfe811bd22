/*
 * Checks that SessionsCollection lists the session folders in the store and follows folders and
 * snapshots as they appear and vanish on disk. It also tracks a single open registered session.
 * Disk changes reach the collection asynchronously, so those checks poll with Shell.WaitFor, while
 * RegisterSession and FinishSession run on the shell's main thread.
 */
using System.IO;
using System.Linq;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class SessionsCollectionTests
  {
    [Fact]
    public void LoadsStoredSessionsFollowsTheDiskAndTracksOpenSessions()
    {
      var root = Shell.NewFolder();
      var store = root.Combine("store");
      // A plain folder without a session index is not listed.
      store.Combine("not a session").CreateDirectory();
      var stored = store.Combine("dt_261201_100000");
      stored.CreateDirectory();
      // A finished session made before the shell starts is found when the collection loads.
      SessionData.CreateSession(null, stored, null).Finish();

      using var shell = Shell.WithStore(root, store);
      var collection = shell.Get<SessionsCollection>();
      Assert.Equal(new[] {stored}, collection.Sessions.Select(s => s.SessionFolder));

      var made = root.Combine("dt_261201_110000");
      made.CreateDirectory();
      File.WriteAllText(made.Combine("s.dtp").FullPath, "snapshot");
      // The session is built outside the store and then moved in, so it arrives with its snapshot
      // already in place.
      SessionData.CreateSession(shell.Threading, made, null).AddSnapshot(made.Combine("s.dtp"), "app.exe");
      Directory.Move(made.FullPath, store.Combine(made.Name).FullPath);
      SessionData shown = null;
      Assert.True(Shell.WaitFor(() => (shown = collection.Sessions.FirstOrDefault(s => s.SessionFolder == store.Combine(made.Name))) != null));
      Assert.Single(shown.Artifacts);
      // Deleting the snapshot file removes the artifact from the listed session.
      File.Delete(store.Combine(made.Name).Combine("s.dtp").FullPath);
      Assert.True(Shell.WaitFor(() => shown.Artifacts.Count == 0));

      Directory.Delete(stored.FullPath, true);
      Assert.True(Shell.WaitFor(() => collection.Sessions.All(s => s.SessionFolder != stored)));

      var open = store.Combine("dt_261201_120000");
      open.CreateDirectory();
      var session = SessionData.CreateSession(null, open, null);
      var unregistered = 0;
      collection.OnUnregister.Advise(Lifetime.Eternal, s => unregistered++);
      // Registering marks the session as open; finishing it by folder clears that and raises
      // OnUnregister once.
      shell.OnMainThread(() => collection.RegisterSession(session));
      Assert.True(collection.HasRegisteredSession.Value);
      shell.OnMainThread(() => collection.FinishSession(open));
      Assert.False(collection.HasRegisteredSession.Value);
      Assert.Equal(1, unregistered);
    }

    [Fact]
    public void ASessionStartedInTheStoreIsListedOnceWhenRegistered()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var collection = shell.Get<SessionsCollection>();
      // Two runs check that a session already picked up from disk and then registered is listed
      // only once, leaving exactly two sessions.
      for (var run = 0; run < 2; run++)
      {
        var folder = SessionsUtil.CreateSessionDirectory(store);
        var session = SessionData.CreateSession(shell.Threading, folder, null);
        Assert.True(Shell.WaitFor(() => collection.Sessions.Any(s => s.SessionFolder == folder)));
        shell.OnMainThread(() => collection.RegisterSession(session));
        Assert.Contains(session, collection.Sessions);
      }
      Assert.Equal(2, collection.Sessions.Count);
    }

    [Fact]
    public void LoadSessionGivesNullForAFolderThatIsNoSession()
    {
      var folder = Shell.NewFolder();
      // An empty folder and a folder whose index has another root element both load as null.
      Assert.Null(SessionData.LoadSession(null, folder));
      File.WriteAllText(folder.Combine(SessionData.IndexFileName).FullPath, "<Other/>");
      Assert.Null(SessionData.LoadSession(null, folder));
    }
  }
}
