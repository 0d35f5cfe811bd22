/*
 * Makes the types in this namespace require the dotCover unit testing zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotCover.ClientCore.Zones;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
    {
    }
}
