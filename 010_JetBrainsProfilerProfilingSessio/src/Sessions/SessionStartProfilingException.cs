/*
 * Exception types for failures when starting profiling into a session directory. The abstract base
 * lets callers handle both causes with one catch; each subclass carries no message, so its type
 * alone names the cause.
 */
using System;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public abstract class SessionStartProfilingException : Exception
  {
    protected SessionStartProfilingException()
    {}
  }
  
  public class SessionNoWritePermissionsException : SessionStartProfilingException
  {
    public SessionNoWritePermissionsException()
    {}
  }
  
  public class SessionDirectoryDoesNotExistException : SessionStartProfilingException
  {
    public SessionDirectoryDoesNotExistException()
    {}
  }
}
