using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Settings;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {
  /// <summary>
  /// Holds paths to snapshot store.
  /// </summary>
  [ShellComponent]
  public class SessionStorage {
    private readonly ISessionsSettingsProvider mySettingsProvider;

    /// <summary>
    /// The storage folder property is the provider's own property object, so changes made through
    /// either are seen by both.
    /// </summary>
    public SessionStorage([NotNull] ISessionsSettingsProvider settingsProvider) {
      mySettingsProvider = settingsProvider;
      SnapshotStorageFolder = settingsProvider.CurrentSnapshotsStore;
    }

    /// <summary>
    /// Primary location for snapshot storages.
    /// </summary>
    public DataFlow.IProperty<FileSystemPath> SnapshotStorageFolder { get; }

    /// <returns>
    /// The list of paths, first element is always a <see cref="SnapshotStorageFolder"/>.
    /// </returns>
    /// <remarks>
    /// All paths are distinct.
    /// </remarks>
    public IEnumerable<FileSystemPath> GetAllStorePaths() {
      // The current store comes first; Distinct keeps one copy if it also appears among old paths.
      return new[] {mySettingsProvider.CurrentSnapshotsStore.Value}.Concat(mySettingsProvider.OldStorePaths).Distinct();
    }

    /// <summary>
    /// Throws SessionNoWritePermissionsException when the store is not writable, and
    /// SessionDirectoryDoesNotExistException when the store is missing and cannot be created.
    /// </summary>
    [NotNull]
    public FileSystemPath CreateSessionFolder(ISessionErrorsHandler errorsHandler) {
      var storeFolder = SnapshotStorageFolder.Value;
      try {
        if (!DirectoryUtil.HasWritePermissionOnDir(storeFolder.FullPath)) {
          throw new SessionNoWritePermissionsException();
        }

        // A missing directory is routed into the catch below, which tries to create it.
        if (!storeFolder.ExistsDirectory) {
          throw new DirectoryNotFoundException();
        }
      }
      catch (DirectoryNotFoundException) {
        // About to fix snapshot location
        try {
          storeFolder.CreateDirectory();
        }
        catch {
          throw new SessionDirectoryDoesNotExistException();
        }
      }

      return SessionsUtil.CreateSessionDirectory(storeFolder);
    }
  }
}
