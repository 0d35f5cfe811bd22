/*
 * Extends the filter provider with adding exclude coverage filters and a parameterless signal
 * raised when filter settings change.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public interface IFilterSettingsAccessor: IFiltersProvider
  {
    void AddExcludeCoverageFilters(CoverageFilter[] filters);

    ISimpleSignal FilterSettingsChanged { get;  }
  }
}
