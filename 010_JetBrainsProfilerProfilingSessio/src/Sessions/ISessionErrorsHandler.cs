/*
 * Reports two kinds of session failure: a profiling exception and a failed move into storage.
 */
using System;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ISessionErrorsHandler
  {
    void FailedProfile(Exception e);
    void MoveToStorageFailed(string originalPath);
  }
}
