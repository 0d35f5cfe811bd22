/*
 * Zone marker for this namespace: through IRequire it ties the components here to the dotCover
 * unit testing zone, so they are used only when that zone is active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.DotCover.ClientCore.Zones;
using JetBrains.dotCover.DataAccess.Zones;
using JetBrains.dotCover.Feature.Services.Zones;
using JetBrains.dotCover.Interactive.Core.Zones;
using JetBrains.dotCover.Workspace.Zones;
using JetBrains.ProjectModel.Zones;
using JetBrains.ReSharper.TaskRunnerFramework.Zones;
using JetBrains.ReSharper.Feature.Services.Zones;
using JetBrains.ReSharper.Host.Features.Zones;
using JetBrains.UI.Zu.Host.Zones;

namespace JetBrains.dotCover.Ide.Core.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
  {
  }
}
