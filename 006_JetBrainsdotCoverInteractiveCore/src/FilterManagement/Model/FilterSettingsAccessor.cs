/*
 * Gives one combined view of the coverage and attribute filters across all scopes the per-scope
 * accessor reports, and adds exclude coverage filters to a single scope. Reads concatenate each
 * scope's lists in the order GetAvailableScopes returns them, skipping scopes that have no stored
 * set. An addition reads the chosen scope's current set, merges the new filters into a copy of its
 * exclude list and stores the result back. The change signal is the per-scope accessor's own
 * signal, exposed unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
  [ShellComponent]
  public class FilterSettingsAccessor : IFilterSettingsAccessor, IFiltersProvider
  {
    private readonly IPerScopeFilterSettingsAccessor myPerScopeFilterSettingsAccessor;

    public FilterSettingsAccessor(IPerScopeFilterSettingsAccessor perScopeFilterSettingsAccessor)
    {
      myPerScopeFilterSettingsAccessor = perScopeFilterSettingsAccessor;
      FilterSettingsChanged = myPerScopeFilterSettingsAccessor.FilterSettingsChanged;
    }

    public CoverageFilterSet GetCoverageFilters()
    {
      var allIncludeFilters = new List<CoverageFilter>();
      var allExcludeFilters = new List<CoverageFilter>();

      // Lists from several scopes are appended without removing duplicates, so a filter stored in
      // two scopes appears twice.
      foreach (var scope in myPerScopeFilterSettingsAccessor.GetAvailableScopes())
      {
        CoverageFilterSet filters;
        if (!myPerScopeFilterSettingsAccessor.TryGetCoverageFiltersForScope(scope, out filters))
          continue;
        allIncludeFilters.AddRange(filters.IncludeFilters);
        allExcludeFilters.AddRange(filters.ExcludeFilters);
      }
      return new CoverageFilterSet(allIncludeFilters, allExcludeFilters, null);
    }

    public AttributeFilterSet GetAttributeFilters()
    {
      var allAttributeFilters = new List<AttributeFilter>();
      foreach (var scope in myPerScopeFilterSettingsAccessor.GetAvailableScopes())
      {
        AttributeFilterSet filters;
        if (!myPerScopeFilterSettingsAccessor.TryGetAttributeFiltersForScope(scope, out filters))
          continue;
        // Only exclude filters are gathered, and the combined AttributeFilterSet is built from
        // them alone.
        allAttributeFilters.AddRange(filters.ExcludeFilters);
      }
      return new AttributeFilterSet(allAttributeFilters);
    }

    public virtual void AddExcludeCoverageFilters(CoverageFilter[] filters)
    {
      // When SolutionLocal is among the available scopes, new filters go to SolutionLocal; otherwise
      // they go to Solution.
      var scope = myPerScopeFilterSettingsAccessor.GetAvailableScopes().Contains(FilterScope.SolutionLocal)
        ? FilterScope.SolutionLocal
        : FilterScope.Solution;
      CoverageFilterSet prevFilters;
      // A scope with nothing stored is treated like an empty set, so CreateFilterSet starts with
      // no include and no exclude filters.
      if (!myPerScopeFilterSettingsAccessor.TryGetCoverageFiltersForScope(scope, out prevFilters))
        prevFilters = null;
      var newFilters = CreateFilterSet(filters, prevFilters);
      myPerScopeFilterSettingsAccessor.SetCoverageFiltersForScope(scope, newFilters);
    }

    public ISimpleSignal FilterSettingsChanged { get; }

    /// <summary>
    /// Include filters pass through untouched. New filters match existing ones on class, module and
    /// function masks only; ModuleVersionMask and the new filter's IsEnabled are not compared. An
    /// enabled match keeps its place and the new filter is dropped, a disabled match is replaced at
    /// the same position, and a filter with no match is appended. Example: previous [A enabled, B
    /// disabled] with new [B2, C] gives [A, B2, C].
    /// </summary>
    private static CoverageFilterSet CreateFilterSet(CoverageFilter[] newExcludeFilters, CoverageFilterSet prevCoverageFilters)
    {
      var includeFilters = prevCoverageFilters == null ? EmptyList<CoverageFilter>.Enumerable : prevCoverageFilters.IncludeFilters;
      // The exclude list is copied, so inserting and removing during the merge does not touch the
      // previous set's list.
      var excludeFilters = prevCoverageFilters == null ? new List<CoverageFilter>() : new List<CoverageFilter>(prevCoverageFilters.ExcludeFilters);

      foreach (var newExcludeFilter in newExcludeFilters)
      {
        var existingFilter = excludeFilters.FirstOrDefault(filter => filter.ClassMask.Equals(newExcludeFilter.ClassMask) && filter.ModuleMask.Equals(newExcludeFilter.ModuleMask) && filter.FunctionMask.Equals(newExcludeFilter.FunctionMask));
        if (existingFilter != null)
        {
          if (!existingFilter.IsEnabled)
          {
            excludeFilters.Insert(excludeFilters.IndexOf(existingFilter), newExcludeFilter);
            excludeFilters.Remove(existingFilter);
          }
        }
        else
          excludeFilters.Add(newExcludeFilter);
      }
      return new CoverageFilterSet(includeFilters, excludeFilters, null);
    }
  }
}
