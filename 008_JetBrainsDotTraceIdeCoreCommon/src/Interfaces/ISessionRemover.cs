/*
 * Deletes one snapshot artefact, returning false when deletion fails.
 */
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface ISessionRemover
  {
    bool TryDeleteSnapshot(IArtefact snapshot);
  }
}
