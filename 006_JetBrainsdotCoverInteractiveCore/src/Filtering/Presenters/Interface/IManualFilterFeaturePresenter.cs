/*
 * Reports whether nodes are excluded by filter settings or by hand, signals changes, and clears
 * manual exclusions.
 */
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Presenters.Interface
{
  public interface IManualFilterFeaturePresenter
  {
    bool HasNodesExcludedByFilteringSettings { get; }

    bool HasManuallyExcludedNodes { get; }

    ISimpleSignal ExcludedNodesChanged { get; }

    void ResetManuallyExcludedNodes();
  }
}
