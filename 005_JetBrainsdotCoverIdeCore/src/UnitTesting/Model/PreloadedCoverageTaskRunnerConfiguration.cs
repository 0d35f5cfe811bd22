using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model
{
  /// <summary>
  /// What a preloaded coverage runner is started with.
  /// </summary>
  public class PreloadedCoverageTaskRunnerConfiguration
  {
    public CoverageFilterSet CoverageFilters { get; set; }
    public AttributeFilterSet AttributeFilters { get; set; }
    public bool UseNgenImages { get; set; }
  }
}
