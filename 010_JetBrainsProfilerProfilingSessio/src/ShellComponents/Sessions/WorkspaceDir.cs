/*
 * Computes once, at construction, the Sessions folder under the persistent user settings path for
 * the fully qualified host. SessionsSettingsProvider falls back to it when no usable current store
 * is saved.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Environment.Components;
using JetBrains.Util;
using JetBrains.Util.PersistentMap;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {
  [ShellComponent]
  public class WorkspaceDir {
    public FileSystemPath ProductDir { get; }

    public WorkspaceDir(IAnyProductSettingsLocation location) {
      ProductDir = location
                    .GetSettingsPath(
                                     HostFolderLifetime.PersistentUserSettings,
                                     ApplicationHostDetails.FULL_QUALIFIED)
                    .Combine("Sessions");
    }
  }
}
