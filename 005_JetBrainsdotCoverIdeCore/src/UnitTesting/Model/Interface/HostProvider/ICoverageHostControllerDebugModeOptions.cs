/*
 * Debug option telling the coverage host controller whether to keep intermediate data.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  public interface ICoverageHostControllerDebugModeOptions
  {
    bool KeepIntermediateData { get; }
  }
}
