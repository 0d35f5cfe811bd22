/*
 * Supplies the current coverage and attribute filter sets; both getters are annotated never to
 * return null.
 */
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface
{
  public interface IFiltersProvider
  {
    [NotNull]
    CoverageFilterSet GetCoverageFilters();

    [NotNull]
    AttributeFilterSet GetAttributeFilters();
  }
}
