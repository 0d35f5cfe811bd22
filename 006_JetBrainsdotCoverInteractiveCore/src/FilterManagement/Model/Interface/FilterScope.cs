namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  /// <summary>
  /// Two levels at which filters are stored: Global and Solution.
  /// </summary>
  public enum FilterScope
  {
    Global,
    Solution,
  }
}
