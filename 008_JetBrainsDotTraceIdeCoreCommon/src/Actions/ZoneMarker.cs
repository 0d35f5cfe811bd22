/*
 * Requires the project model, local side, dotTrace, viewer opener and snapshot management zones
 * for components in this namespace, so they are active only when all five are.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProjectModelZone>,
    IRequire<ILocalSideZone>,
    IRequire<IDotTraceZone>,
    IRequire<IViewerOpenerZone>,
    IRequire<IPerformanceSnapshotManagementZone>
  {
  }
}
