/*
 * Requires the PSI features implementation zone and the C# language zone for components in this
 * namespace.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.Psi.CSharp;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<PsiFeaturesImplZone>,
                            IRequire<ILanguageCSharpZone>
  {
  }
}
