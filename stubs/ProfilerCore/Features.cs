// Stand-in for the profiler features' zones (JetBrains.Profiler.Features.Common)
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Profiler.Features.Common
{
  public interface IPerformanceSnapshotManagementZone : IZone { }
}
