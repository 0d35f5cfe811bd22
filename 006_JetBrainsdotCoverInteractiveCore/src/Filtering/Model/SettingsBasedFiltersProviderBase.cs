/*
 * Builds coverage and attribute filter sets from the stored filter settings, with virtual hooks
 * that subclasses override to add defaults and extra exclusions. GetCoverageFilters copies the
 * include and exclude filters from the settings accessor. It adds a default include filter for
 * each mask from GetDefaultIncludeModuleMasks when none of the include filters is enabled. It then
 * appends an exclude filter for each mask from GetAdditionalExcludeModuleMasks.
 * GetAttributeFilters copies the stored exclude attribute filters and appends one filter for each
 * mask from GetAdditionalAttributeClassMasks. In the base class, the only default include is "*"
 * and there are no extra masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model
{
  public abstract class SettingsBasedFiltersProviderBase : IFiltersProvider
  {
    private readonly IFilterSettingsAccessor myFilterSettingsAccessor;

    protected SettingsBasedFiltersProviderBase(
      [NotNull] IFilterSettingsAccessor filterSettingsAccessor)
    {
      myFilterSettingsAccessor = filterSettingsAccessor ?? throw new ArgumentNullException(nameof(filterSettingsAccessor));
    }

    public virtual CoverageFilterSet GetCoverageFilters()
    {
      var includeFilterList = new List<CoverageFilter>();
      var excludeFilterList = new List<CoverageFilter>();

      // Add include/exclude filters from settings
      var coverageFilters = myFilterSettingsAccessor.GetCoverageFilters();
      // Disabled filters are copied as well. For example, if every stored include filter is
      // disabled, or none are stored, the catch-all default is added beside them.
      includeFilterList.AddRange(coverageFilters.IncludeFilters);
      excludeFilterList.AddRange(coverageFilters.ExcludeFilters);

      // If not filters enabled add defaults
      if (!includeFilterList.Any(filter => filter.IsEnabled))
        includeFilterList.AddRange(GetDefaultIncludeModuleMasks().Select(moduleMask => new CoverageFilter(moduleMask)));

      // Add additional exclude module masks
      excludeFilterList.AddRange(GetAdditionalExcludeModuleMasks().Select(moduleMask => new CoverageFilter(moduleMask)));

      // The same provider call feeds both lists, so include and exclude filters come from one
      // settings read.
      return new CoverageFilterSet(includeFilterList, excludeFilterList);
    }

    public virtual AttributeFilterSet GetAttributeFilters()
    {
      var excludedAttributeFilterList = new List<AttributeFilter>();

      // Add filters from settings
      excludedAttributeFilterList.AddRange(myFilterSettingsAccessor.GetAttributeFilters().ExcludeFilters);

      // Add additional exclude class attributes
      excludedAttributeFilterList.AddRange(
        GetAdditionalAttributeClassMasks().Select(classMask => new AttributeFilter(classMask)));

      return new AttributeFilterSet(excludedAttributeFilterList);
    }

    [NotNull]
    protected virtual IEnumerable<string> GetDefaultIncludeModuleMasks()
    {
      // With "*" as the default, a configuration without any enabled include filter covers all
      // modules.
      return new[] {"*"};
    }

    [NotNull]
    protected virtual IEnumerable<string> GetAdditionalExcludeModuleMasks()
    {
      return EmptyArray<string>.Instance;
    }

    [NotNull]
    protected virtual IEnumerable<string> GetAdditionalAttributeClassMasks()
    {
      return EmptyArray<string>.Instance;
    }
  }
}
