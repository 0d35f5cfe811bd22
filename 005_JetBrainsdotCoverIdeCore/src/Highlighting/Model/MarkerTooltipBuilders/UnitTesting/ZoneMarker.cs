/*
 * Puts the unit-test tooltip builder in this namespace behind the dotCover unit testing zone, so
 * it is only composed when that zone is present.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotCover.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.DotCover.ClientCore.Zones;

namespace JetBrains.dotCover.Ide.Core.Highlighting.Model.MarkerTooltipBuilders.UnitTesting
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
    {
    }
}
