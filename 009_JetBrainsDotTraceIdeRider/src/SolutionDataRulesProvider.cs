using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Rider
{
  /// <summary>
  /// The data rules of the solution's controls in the front end.
  /// </summary>
  [SolutionComponent]
  public class SolutionDataRulesProvider : RiderBeControlsDataRuleProvider
  {
  }
}
