/*
 * Supplies the observable current snapshot store folder, which may be null, plus earlier store
 * folders.
 */
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ISessionsSettingsProvider
  {
    IProperty<FileSystemPath?> CurrentSnapshotsStore { get; }
    System.Collections.Generic.IEnumerable<FileSystemPath> OldStorePaths { get; }
  }
}
