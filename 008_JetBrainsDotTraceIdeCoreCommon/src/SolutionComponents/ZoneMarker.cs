/*
 * Components in this namespace need four zones active: the dotTrace zone, the viewer opener,
 * performance snapshot management and the project model.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<IDotTraceZone>,
    IRequire<IViewerOpenerZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IProjectModelZone>
  {
  }
}
