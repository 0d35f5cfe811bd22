/*
 * Components in this controller namespace load only when the subsystems-management and
 * timeline-framework zones are both active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<ISubsystemsManagementZone>, IRequire<ITimelineFrameworkZone> { }
}
