/*
 * Makes the components in this namespace require the performance snapshot management zone.
 */
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Profiler.Features.Common;
using JetBrains.Profiler.Features.Common.Config;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {

  [ZoneMarker]
  public class ZoneMarker : IRequire<IPerformanceSnapshotManagementZone> {
  }
}
