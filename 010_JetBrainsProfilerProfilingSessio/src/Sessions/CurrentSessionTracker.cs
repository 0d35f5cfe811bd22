/*
 * Holds the single current SessionData and performs session operations on it: creating it from a
 * profile configuration, recording profiled processes, turning finished snapshots into artefacts
 * stored under the session folder, and finishing it. It does no locking, so callers must keep
 * calls on one thread or serialize them. Failures to move a snapshot into storage are reported to
 * the errors handler instead of throwing.
 */
using System;
using JetBrains.Application.Threading;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Annotations;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  [ThreadUnsafe]
  public class CurrentSessionTracker
  {
    public CurrentSessionTracker([NotNull] IThreading threading, [NotNull] FileSystemPath sessionFolder,
      ISessionErrorsHandler sessionErrorsHandler)
    {
      myThreading = threading;
      mySessionFolder = sessionFolder;
      myErrorsHandler = sessionErrorsHandler;
    }

    /// <summary>
    /// Requires an active session; callers check HasActiveSession and start one first.
    /// </summary>
    public void AddProfiledProcess(Guid coreIdentityProcessGuid, string profileeExecutable)
    {
      mySessionData.AddProfiledProcess(coreIdentityProcessGuid, profileeExecutable);
    }

    /// <summary>
    /// Replaces any current session without checking; the root node of the configuration's XML is
    /// stored with the new session.
    /// </summary>
    public SessionData StartNewSession(ProfileConfiguration config)
    {
      return mySessionData = SessionData.CreateSession(myThreading, mySessionFolder, config.ToXmlDocument().FirstChild);
    }

    public bool HasActiveSession
    {
      get { return mySessionData != null; }
    }

    public SessionData Data
    {
      get { return mySessionData; }
    }

    public Artefact CreateArtefact(SnapshotDoneEventArgs args, 
                                   ProfileeProcessInfo profilee)
    {
      // A null args and a null IndexFile are handled alike: both throw ArgumentNullException named
      // indexFileName.
      var indexFileName = args?.IndexFile;

      if (indexFileName == null)
        throw new ArgumentNullException(nameof(indexFileName));
      
      if (profilee == null)
        throw new ArgumentNullException(nameof(profilee));
      
      // If the move fails, the error is reported and the returned path is still used for the
      // artefact.
      var snapshotFile = SessionsUtil.MoveSnapshotToStore(indexFileName, mySessionFolder, out var movedToStorage);
      if (!movedToStorage)
        myErrorsHandler.MoveToStorageFailed(snapshotFile.FullPath);
        
      if (mySessionData == null) 
        throw new InvalidOperationException("Empty session");

      return mySessionData.AddSnapshot(snapshotFile, profilee.Executable, profilee.CommandLine);
    }

    /// <summary>
    /// After Finish the session stays stored, so HasActiveSession stays true and Data still returns
    /// it.
    /// </summary>
    [CanBeNull]
    public SessionData FinishCurrentSession()
    {
      mySessionData?.Finish();
      return mySessionData;
    }

    private readonly IThreading myThreading;
    [NotNull] private readonly FileSystemPath mySessionFolder;

    private SessionData mySessionData;
    private readonly ISessionErrorsHandler myErrorsHandler;
  }
}
