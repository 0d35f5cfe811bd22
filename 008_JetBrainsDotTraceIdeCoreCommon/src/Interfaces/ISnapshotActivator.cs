/*
 * Opens a snapshot either from a known artefact or from a bare file path, each tagged with an
 * opening scenario.
 */
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using JetBrains.DotTrace.DataStructures.Other;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface ISnapshotActivator
  {
    void Activate(IArtefact artefact, SnapshotOpeningScenario scenario);
    void Activate(FileSystemPath path, SnapshotOpeningScenario scenario);
  }
}
