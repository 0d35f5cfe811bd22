/*
 * Reads and writes coverage and attribute filter sets separately for each storage scope, lists the
 * available scopes, and signals when filter settings change.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public interface IPerScopeFilterSettingsAccessor
  {
    IEnumerable<FilterScope> GetAvailableScopes();

    /// <summary>
    /// Follows the Try pattern: the result says whether a set was obtained, and the out value is
    /// meaningful only when it is true.
    /// </summary>
    bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters);
    void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters);

    bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters);
    void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters);


    ISimpleSignal FilterSettingsChanged { get;  }

  }
}
