/*
 * Limits these solution components to the local-side zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell.Remoting.Zones;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<ILocalSideZone>
  {
  }
}
