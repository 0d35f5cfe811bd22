/*
 * Components in this namespace need both the PSI features implementation zone and the C# language
 * zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation
{
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<PsiFeaturesImplZone>,
    IRequire<ILanguageCSharpZone>
  {
  }
}
