namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  /// <summary>
  /// Levels at which filters are stored: Global, Solution and the solution's local settings.
  /// </summary>
  public enum FilterScope
  {
    Global,
    Solution,
    SolutionLocal,
  }
}
