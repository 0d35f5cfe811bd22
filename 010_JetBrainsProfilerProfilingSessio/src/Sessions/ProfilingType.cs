/*
 * Two profiling modes stored in a byte; Performance is the default zero value.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public enum ProfilingType : byte
  {
    Performance,
    Timeline
  }
}
