/*
 * Keeps the live list of profiling sessions found in the snapshot store folders in step with the
 * file system. On construction, a background task loads every session folder under the current and
 * old store paths and watches each one. It hands the results to the main thread, then subscribes
 * to switches of the current store folder. File-tracker signals are queued on the main thread: new
 * child folders of the current store are tracked and loaded, removed folders drop their session,
 * and changed ones refresh their session's index and snapshots. RegisterSession and FinishSession
 * keep a separate map of opened sessions, which drives HasRegisteredSession and fires OnRegister
 * and OnUnregister.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.Common.FileSystemTracker;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Platform.Windows.RoboBase;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Platform.PathLike;
using JetBrains.Profiler.ProfilingInstance;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Concurrency.Thread;
using JetBrains.Util.dataStructures;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {
  [ShellComponent]
  public class SessionsCollection : ISessionCollection {
    /// <summary>
    /// Cookie for the watch on the current store folder itself. It is set only in
    /// OnSessionsFolderChanged, and the previous cookie is unadvised first, so one such watch is
    /// kept at a time.
    /// </summary>
    private FileSystemTrackerRequestCookie myTrackerCookie;
    protected readonly Lifetime myLifetime;
    protected readonly IThreading myThreading;
    private readonly Regex mySnapshotFolderRegex = new Regex(@"^dt_\d{6}_\d{6}$");
    private readonly IFileSystemTracker myFileTracker;
    protected readonly SessionStorage mySessionStorage;

    /// <summary>
    /// Holds all sessions that were loaded from <see cref="SessionStorage.SnapshotStorageFolder"/> and all save as created by user.
    /// </summary>
    protected readonly DataFlow.ListEvents<SessionData> mySessions;

    /// <summary>
    /// Holds currently opened sessions, i.e.: user-created session that are not finished.
    /// </summary>
    private readonly Dictionary<FileSystemPath, SessionData> myOpenedSessions = new Dictionary<FileSystemPath, SessionData>();

    /// <summary>
    /// Maps each watched session folder to its tracker cookie. The keys decide which folders
    /// file-system deltas are checked against, and the cookie is needed to stop watching when the
    /// folder disappears.
    /// </summary>
    private readonly IDictionary<FileSystemPath, SessionFolderTrackInfo> myTrackedSessionFolders = new HashMap<FileSystemPath, SessionFolderTrackInfo>();

    /// <summary>
    /// Pairs a folder with the cookie returned when it was advised. Equality and hashing go by the
    /// hash code of Path alone.
    /// </summary>
    private class SessionFolderTrackInfo {
      public FileSystemPath Path;
      public FileSystemTrackerRequestCookie Cookie;

      public override int GetHashCode() {
        return Path.GetHashCode();
      }

      public override bool Equals(object obj) {
        return obj is SessionFolderTrackInfo && obj.GetHashCode()==GetHashCode();
      }
    }

    public SessionsCollection(Lifetime lifetime, [NotNull] IThreading threading, [NotNull] IFileSystemTracker fileTracker, [NotNull] SessionStorage sessionStorage) {
      if (fileTracker == null) {
        throw new ArgumentNullException("fileTracker");
      }

      if (sessionStorage == null) {
        throw new ArgumentNullException("sessionStorage");
      }
      myLifetime = lifetime;
      myThreading = threading;
      myFileTracker = fileTracker;
      mySessionStorage = sessionStorage;
      OnRegister = new DataFlow.Signal<SessionData>(lifetime, "SessionsCollection.OnRegister");
      OnUnregister = new DataFlow.Signal<SessionData>(lifetime, "SessionsCollection.OnUnregister");
      mySessions = new DataFlow.ListEvents<SessionData>(myLifetime, "SessionsCollection");

      // Loading runs as a background task, so sessions may appear after the constructor returns.
      // Logger.Catch logs an exception from starting it instead of letting it escape the
      // constructor.
      Logger.Catch(LoadStoredSessions);

      // Every file-tracker change arrives here. The handler itself filters the deltas by the store
      // folder and by the tracked folders.
      fileTracker.Changed.Advise(lifetime, OnFileTrackerSignal);
      HasRegisteredSession = new DataFlow.Property<bool>(lifetime, "SessionsCollection.HasRegisteredSession");
    }

    /// <summary>
    /// Must run on the main thread. The session takes the place of one loaded from the same folder.
    /// Registering the same folder twice throws from Dictionary.Add, but OnRegister still fires and
    /// the flag is still refreshed because both sit in finally.
    /// </summary>
    public void RegisterSession(SessionData session) {
      myThreading.AssertMainThread();

      try {
        myOpenedSessions.Add(session.SessionFolder, session);
        // A session loaded from disk for the same folder is dropped first, so the list holds one
        // entry per folder and the registered instance replaces the loaded one.
        mySessions.RemoveFirstWhere(s => s.SessionFolder == session.SessionFolder);
        mySessions.Add(session);
      }
      finally {
        OnRegister.Fire(session);

        UpdateHasRegisteredSession();
      }
    }

    /// <summary>
    /// The flag reflects only opened sessions, not sessions loaded from disk. For example, two
    /// registered and one finished leaves the count at 1 and the flag true.
    /// </summary>
    private void UpdateHasRegisteredSession() {
      HasRegisteredSession.Value = myOpenedSessions.Count > 0;
    }

    public DataFlow.ICollectionEvents<SessionData> Sessions {
      get { return mySessions; }
    }

    public bool TryDeleteSession(SessionData session) {
      return session.TryDelete();
    }

    public DataFlow.IProperty<bool> HasRegisteredSession { get; }

    /// <summary>
    /// Scans off the main thread. For each store path, current first, every child directory is
    /// passed to SessionData.LoadSession, and only folders that yield a session are watched and
    /// listed.
    /// </summary>
    protected virtual void LoadStoredSessions() {
      var loadTask = myThreading.Tasks.Create(myLifetime, () => {
        foreach (var path in mySessionStorage.GetAllStorePaths().ToArray()) {
          foreach (var folder in path.GetChildDirectories()) {
            var session = SessionData.LoadSession(myThreading, folder);
            if (session != null) {
              // The watch is advised on the background thread, but the tracking map and the
              // session list are changed only inside the queued main-thread action.
              var cookie = myFileTracker.AdviseDirectoryChanges(folder, false);
              myThreading.ExecuteOrQueue("SessionsAdd", () => {
                myTrackedSessionFolders.Add(folder, new SessionFolderTrackInfo {
                  Path = folder,
                  Cookie = cookie
                });
                mySessions.Add(session);
              });
            }
          }
        }

        // The subscription to store-folder switches is made on the main thread after the scan loop
        // ends, so later switches go through OnSessionsFolderChanged.
        myThreading.ExecuteOrQueue("SnapshotStorageFolder.Change", () => {
          mySessionStorage.SnapshotStorageFolder.Change.Advise_HasNew(myLifetime, OnSessionsFolderChanged);
        });
      });

      myThreading.Tasks.Start(loadTask);
    }

    /// <summary>
    /// On a store switch, the old store watch is dropped and every untracked child of the new store
    /// is watched but not loaded here. The new store folder itself is then watched, so new session
    /// folders created in it raise signals.
    /// </summary>
    protected void OnSessionsFolderChanged(DataFlow.PropertyChangedEventArgs<FileSystemPath> args) {
      myThreading.ExecuteOrQueue(myLifetime, "SessionsCollection.OnSessionsFolderChanged", () => {
        if (myTrackerCookie != null) {
          myFileTracker.UnadviseChanges(myTrackerCookie);
        }

        // Except against the tracked keys keeps TrackFolder from adding a folder already in the
        // map, such as one loaded earlier from an old store path that is now current.
        foreach (var child in args.New.GetChildDirectories().Except(TrackedFolders)) {
          TrackFolder(child);
        }

        myTrackerCookie = myFileTracker.AdviseDirectoryChanges(myLifetime, args.New, false);
      });
    }

    private void OnFileTrackerSignal(FileSystemChange change) {
      myThreading.ExecuteOrQueue(myLifetime, "SessionsCollection.OnFileTrackerSignal", () => {
        // Each delta is handled in two passes: new folders directly in the current store first,
        // then every tracked folder. The first pass tracks and loads new folders, so the second
        // may see them too, and TryLoadExternalSession then returns early.
        foreach (var delta in change.Deltas) {
          HandleAllSessionsFolder(delta);
          HandleSessionFolders(delta);
        }
      });
    }

    private void HandleSessionFolders(FileSystemChangeDelta delta) {
      var changedFolders = GetChangedFolders(delta);
      foreach (var folder in changedFolders) {
        HandleSingleSessionFolder(delta, folder);
      }
    }

    /// <summary>
    /// A tracked folder that no longer exists is removed, and one with a loaded session is
    /// refreshed. One without a session gets another load attempt, which covers folders tracked
    /// before their index file was written.
    /// </summary>
    private void HandleSingleSessionFolder(FileSystemChangeDelta delta, FileSystemPath folder) {
      if (!folder.ExistsDirectory) {
        OnSessionFolderRemove(folder);
        return;
      }

      // Got file changes from for a folder 
      var loadedSession = GetLoadedSession(folder);
      if (loadedSession != null) {
        UpdateSessionData(loadedSession, delta);
      } else {
        TryLoadExternalSession(folder);
      }
    }

    [NotNull]
    private IEnumerable<FileSystemPath> GetChangedFolders(FileSystemChangeDelta delta) {
      // A folder counts as changed when FindChangeDelta returns a non-null sub-delta for it.
      return TrackedFolders.Where(f => delta.FindChangeDelta(f) != null);
    }

    private void UpdateSessionData(SessionData session, FileSystemChangeDelta delta) {
      // Deletions and whole-subtree changes are skipped here. A deleted folder is instead handled
      // by the existence check in HandleSingleSessionFolder.
      if (delta.ChangeType == FileSystemChangeType.DELETED || delta.ChangeType == FileSystemChangeType.SUBTREE_CHANGED) {
        return;
      }

      // Only a delta touching the session's index path triggers the index reload. The check for
      // snapshots removed externally runs on every change that passes the filter above.
      if (delta.FindChangeDelta(session.SessionIndex) != null) {
        session.IndexUpdatedExternally();
      }
      session.CheckSnapshotsRemovedExternally();
    }

    [CanBeNull]
    private SessionData GetLoadedSession(FileSystemPath folder) {
      return mySessions.FirstOrDefault(s => s.SessionFolder == folder);
    }

    private IEnumerable<FileSystemPath> TrackedFolders {
      // Returns a copy of the keys, so callers can add or remove tracked folders while iterating
      // over the result.
      get { return myTrackedSessionFolders.Keys.ToList(); }
    }

    /// <summary>
    /// Only deltas inside the current store folder are handled here. Every child directory not yet
    /// tracked is treated as a new session folder, so folders appearing in old stores are not
    /// picked up this way.
    /// </summary>
    private void HandleAllSessionsFolder(FileSystemChangeDelta delta) {
      var storeChange = delta.FindChangeDelta(mySessionStorage.SnapshotStorageFolder.Value);
      if (storeChange == null) {
        // Looks like change is not in sessions folder.
        return;
      }
      var folders = mySessionStorage.SnapshotStorageFolder.Value.GetChildDirectories();
      foreach (var newFolder in folders.Except(TrackedFolders)) {
        OnSessionFolderAdd(newFolder);
      }
    }

    /// <summary>
    /// Stops watching the folder and drops its loaded session. The opened-session map is left
    /// unchanged.
    /// </summary>
    private void OnSessionFolderRemove(FileSystemPath folder) {
      Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] See {0} folder removed. Stop tracking it", folder);

      if (myTrackedSessionFolders.ContainsKey(folder)) {
        var cookie = myTrackedSessionFolders[folder].Cookie;
        myFileTracker.UnadviseChanges(cookie);
        myTrackedSessionFolders.Remove(folder);
      }

      if (mySessions.RemoveFirstWhere(s => s.SessionFolder == folder)) {
        Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] Removed session loaded from {0}.", folder);
      }
    }

    private void OnSessionFolderAdd(FileSystemPath folder) {
      TrackFolder(folder);
      TryLoadExternalSession(folder);
    }

    protected void TrackFolder(FileSystemPath folder) {
      Logger.LogMessage(LoggingLevel.VERBOSE, "[SessionsCollection] Tracking {0} for changes.", folder);
      var cookie = myFileTracker.AdviseDirectoryChanges(folder, false);
      myTrackedSessionFolders.Add(folder, new SessionFolderTrackInfo {
        Path = folder,
        Cookie = cookie
      });
    }

    private bool TryLoadExternalSession(FileSystemPath folder) {
      // Returns true when the folder already has a session in the list, so repeated signals for
      // the same folder add no duplicate.
      if (mySessions.Any(existingSession => existingSession.SessionFolder.Equals(folder))) {
        Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] Already have a session loaded from {0}", folder);
        return true;
      }

      var indexPath = folder.Combine(SessionData.IndexFileName);
      // The index must exist as a file. A missing one, or a directory with that name, leaves the
      // folder tracked but without a session.
      if (indexPath.Exists != FileSystemPath.Existence.File) {
        Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] Failed to loaded a session from {0}. Doesn't have index file", folder);
        return false; 
      }

      var sessionData = SessionData.LoadSession(myThreading, folder);
      if (sessionData == null) {
        Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] Failed to loaded a session from {0}. Error loading session folder", folder);
        return false;
      }

      mySessions.Add(sessionData);

      Logger.LogMessage(LoggingLevel.INFO, "[SessionsCollection] Successfully loaded session from {0}", folder);
      return true;
    }

    /// <summary>
    /// Fired for opened sessions.
    /// </summary>
    public DataFlow.ISignal<SessionData> OnRegister { get; }
    /// <summary>
    /// Fired on opened sessions finished.
    /// </summary>
    public DataFlow.ISignal<SessionData> OnUnregister { get; }

    /// <summary>
    /// Removes the session from sessions collection, <see cref="OnUnregister"/>.
    /// Client code should delete session folder.
    /// </summary>
    public void FinishSession([NotNull] FileSystemPath sessionFolder) {
      myThreading.AssertMainThread();

      // Returns without firing anything when no listed session has this folder.
      SessionData session = mySessions.FirstOrDefault(s => s.SessionFolder == sessionFolder);
      if (session == null) {
        return;
      }

      try {
        // For a listed session that was never registered, the map is left unchanged, but the
        // finally block still fires OnUnregister for it and refreshes the flag.
        if (!myOpenedSessions.ContainsKey(sessionFolder)) {
          return;
        }

        myOpenedSessions.Remove(sessionFolder);
      }
      finally {
        OnUnregister.Fire(session);

        UpdateHasRegisteredSession();
      }
    }

  }
}
