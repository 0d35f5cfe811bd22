/*
 * Keeps the current snapshot store path and the set of store paths used before, and persists both
 * in application-wide settings. The constructor loads them, falling back to the product Sessions
 * folder when the saved current path is empty or not an existing directory. Only then does it
 * subscribe to changes, so setting the value while loading does not go through the change handler.
 * Each later change moves the previous path into the old set and rewrites all the stored entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Features.ExternalProfiler;
using JetBrains.Profiler.Features.ExternalProfiler.UI;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {

  [ShellComponent]
  public class SessionsSettingsProvider : ISessionsSettingsProvider {

    private readonly ISettingsStore mySettingsStore;
    /// <summary>
    /// Supplies the fallback store folder used when the saved current path is unusable.
    /// </summary>
    private readonly WorkspaceDir myHomeDir;

    public DataFlow.IProperty<FileSystemPath> CurrentSnapshotsStore { get; private set; }

    /// <summary>
    /// All snapshot store folders that user ever used to create sessions.
    /// </summary>
    private readonly HashSet<FileSystemPath> myOldSnapshotStores = new HashSet<FileSystemPath>();

    public IEnumerable<FileSystemPath> OldStorePaths => myOldSnapshotStores;

    public SessionsSettingsProvider(
      [NotNull] Lifetime lifetime,
      [NotNull] ISettingsStore settingsStore, [NotNull] WorkspaceDir homeDir) {
      if (settingsStore == null) {
        throw new ArgumentNullException("settingsStore");
      }

      if (homeDir == null) {
        throw new ArgumentNullException("homeDir");
      }

      CurrentSnapshotsStore = new DataFlow.Property<FileSystemPath>(lifetime, "CurrentSnapshotsStore");
      mySettingsStore = settingsStore;
      myHomeDir = homeDir;
      LoadSnapshotsStoreSettings();
      CurrentSnapshotsStore.Change.Advise_HasNew(lifetime, OnSnapshotStoreChanged);
    }

    /// <summary>
    /// Example: with current A and old {B}, switching to B removes B and adds A, giving old {A}. It
    /// then saves current B with one old entry. The HasOld check keeps a change without a previous
    /// value from adding to the set.
    /// </summary>
    private void OnSnapshotStoreChanged(DataFlow.PropertyChangedEventArgs<FileSystemPath> args) {
      // If  you set the store to the path you've previously used - remove it from
      // snapshot stores, otherwise you'd see the same store path twice
      myOldSnapshotStores.Remove(args.New);
      // Remember old snapshot store to find sessions if user changes store path.
      if (args.HasOld && args.Old != null) {
        myOldSnapshotStores.Add(args.Old);
      }
      SaveSnapshotsStoreSettings();
    }

    private void SaveSnapshotsStoreSettings() {
      // Saving store path
      var settingsStore = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      // Paths are stored as full-path strings. The old stores are written to indexed entries from
      // 0 upward in the set's enumeration order, and then the count is written.
      settingsStore.SetValue((SnapshotsStoreSettings key) => key.CurrentStore, CurrentSnapshotsStore.Value.FullPath);

      // Saving old store paths
      int index = 0;
      foreach (var oldStorePath in myOldSnapshotStores)
        settingsStore.SetIndexedValue((SnapshotsStoreSettings s) => s.OldStores, (index++), oldStorePath.FullPath);
      settingsStore.SetValue((SnapshotsStoreSettings s) => s.OldStoresCount, index);
    }

    private void LoadSnapshotsStoreSettings() {
      // Loading path to current store
      var settingsStore = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      CurrentSnapshotsStore.Value = FileSystemPath.TryParse(settingsStore.GetValue((SnapshotsStoreSettings key) => key.CurrentStore));

      // A saved path that is empty or no longer a directory is replaced by the product Sessions
      // folder.
      if (CurrentSnapshotsStore.Value.IsEmpty || !CurrentSnapshotsStore.Value.ExistsDirectory) {
        CurrentSnapshotsStore.Value = myHomeDir.ProductDir;
      }

      // Loading all old store paths
      int count = settingsStore.GetValue((SnapshotsStoreSettings key) => key.OldStoresCount);

      // Only the first OldStoresCount indexed entries are read, so entries left past a lower saved
      // count are ignored. Paths that are empty or no longer exist are dropped.
      for (int i = 0; i < count; i++) {
        string path = settingsStore.GetIndexedValue((SnapshotsStoreSettings key) => key.OldStores, i);
        var fsPath = FileSystemPath.TryParse(path);
        if (!fsPath.IsEmpty && fsPath.ExistsDirectory) myOldSnapshotStores.Add(fsPath);
      }
    }

  }
}
