/*
 * Declares the zones that components in two namespaces need. The snapshot components load only
 * when all nine listed zones are active, and those in its Local sub-namespace require only the
 * local-side zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Product;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents
{
    /// <summary>
    /// Every listed zone must be active for the components in this namespace to be loaded.
    /// </summary>
    [ZoneMarker]
    public class ZoneMarker :
        IRequire<IRiderModelZone>,
        IRequire<IDotTraceZone>,
        IRequire<ILocalSideZone>,
        IRequire<IRiderFeatureZone>,
        IRequire<ISubsystemsManagementZone>,
        IRequire<ITimelineFrameworkZone>,
        IRequire<IPerformanceSnapshotManagementZone>,
        IRequire<IProjectModelZone>,
        IRequire<IRiderProductEnvironmentZone>
        { }
}

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<ILocalSideZone> { }
}
