using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>
  /// The filters of coverage runs of unit tests.
  /// </summary>
  public interface IUnitTestingFiltersProvider : IFiltersProviderLive
  {
  }

  /// <summary>
  /// The filters of the settings, changing when they do.
  /// </summary>
  [SolutionComponent]
  internal class UnitTestingFiltersProvider : SettingsBasedFiltersProviderBase, IUnitTestingFiltersProvider
  {
    public UnitTestingFiltersProvider(IFilterSettingsAccessor filterSettingsAccessor) : base(filterSettingsAccessor)
    {
      FiltersChanged = filterSettingsAccessor.FilterSettingsChanged;
    }

    public ISimpleSignal FiltersChanged { get; }
  }
}
