using JetBrains.Application;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  /// <summary>
  /// Deletes a snapshot's files and drops it from its session; a finished session left without
  /// snapshots is deleted from the store as well.
  /// </summary>
  [ShellComponent]
  public class SessionRemover : ISessionRemover
  {
    private readonly ISessionCollection mySessions;

    public SessionRemover(ISessionCollection sessions)
    {
      mySessions = sessions;
    }

    public bool TryDeleteSnapshot(IArtefact snapshot)
    {
      if (!snapshot.TryDelete())
        return false;

      var session = snapshot.ParentSession;
      session.CheckSnapshotsRemovedExternally();
      if (session.Artifacts.Count == 0 && !session.IsStarted.Value)
        mySessions.TryDeleteSession(session);
      return true;
    }
  }
}
