/*
 * Components in this namespace need the PSI features implementation zone to be active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi
{
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<PsiFeaturesImplZone>
  {
  }
}
