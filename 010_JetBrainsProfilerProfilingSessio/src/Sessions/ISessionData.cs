/*
 * Models one profiling session kept in a folder with an index file: its process, configuration,
 * start time, observable end time, and the snapshots gathered as artefacts.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ISessionData
  {
    FileSystemPath SessionIndex { get; }
    FileSystemPath SessionFolder { get; }
    string ProcessName { get; }
    SessionConfiguration Configuration { get; }
    DateTime StartSessionTime { get; }
    IProperty<DateTime> EndSessionTime { get; }
    ICollectionEvents<Artefact> Artifacts { get; }
    IProperty<bool> IsStarted { get; }

    void Finish();
    void SetSnapshotAnnotation(string snapshotName, string? annotation);
    /// <summary>
    /// Registers a snapshot file as a new artefact of this session and returns it; the command line
    /// may be omitted.
    /// </summary>
    Artefact AddSnapshot([NotNull] FileSystemPath snapshotPath, string processName, string? commandLine = null);
    bool TryDelete();
    bool ContainsModuleFrom(IReadOnlySet<string>? moduleNames);
  }
}
