/*
 * Takes a profiling configuration and returns one adjusted for elevation when needed.
 */
using JetBrains.Profiler.Configuration;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface IPerformElevation
  {
    ProfileConfiguration IfNecessary(ProfileConfiguration config);
  }
}
