using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Profiler.ProfilingSessions
{
  /// <summary>
  /// The zone of the profiling sessions and their snapshots.
  /// </summary>
  public interface IPerformanceSnapshotManagementZone : IZone
  {
  }
}
