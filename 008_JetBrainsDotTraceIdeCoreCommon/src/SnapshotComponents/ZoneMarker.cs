/*
 * Components in this namespace need four zones active: the dotTrace zone, performance snapshot
 * management, the project model and snapshot features.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotTrace.Common.DalInterface.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents
{
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<IDotTraceZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IProjectModelZone>,
    IRequire<ISnapshotFeaturesZone>
  {
  }
}
