using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model.Interface
{
  /// <summary>
  /// The filters of a coverage run of the application or the startup project.
  /// </summary>
  public interface ICoverStartupProjectFiltersProvider : IFiltersProvider
  {
  }
}
