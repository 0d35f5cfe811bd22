/*
 * Runs the combined exclude-and-filter operation for one snapshot. It checks that both components
 * accept the nodes and reduces them to an optimized set. It then adds runtime exclude filters and,
 * unless filters already change the results, hides the same nodes through the caller's progress
 * callback.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Actions.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions
{
  [ShellComponent]
  public class ExcludeNodesAndCreateCoverageFilterRoutine : IExcludeNodesAndCreateCoverageFilterRoutine
  {
    /// <summary>
    /// This is a virtual hook. In this class it returns false, so Execute always goes on to exclude
    /// the nodes manually once the filters are added.
    /// </summary>
    protected virtual bool CoverageFiltersAffectResultsImmediately(ILightContainer snapshotContainer)
    {
      return false;
    }

    public void Execute(ILightContainer snapshotContainer, CoverageNodeId[] activeNodeIds, IDataContext context, Action<IDataContext, Task> showProgress)
    {
      var coverageFiltersAdder = snapshotContainer.TryGetComponent<ICoverageFiltersAdder>();
      var excludeConfigurator = snapshotContainer.TryGetComponent<IManualNodesFilterConfigurator>();

      if (coverageFiltersAdder == null ||
          excludeConfigurator == null ||
          !coverageFiltersAdder.CanAddFiltersByCoverageNodes(activeNodeIds) ||
          !excludeConfigurator.CanExcludeNodes(activeNodeIds))
        return;

      // The filters and the exclusion both use the optimized set, not the raw selection. A null or
      // empty set ends the routine with no message.
      var optimizedNodeIds = excludeConfigurator.GetOptimizedExcludedNodes(activeNodeIds);
      if (optimizedNodeIds.IsNullOrEmpty())
        return;

      // A false result shows an error and stops, so no nodes are excluded without their filters.
      if (!coverageFiltersAdder.AddExcludeFiltersByCoverageNodes(optimizedNodeIds))
      {
        MessageBox.ShowError("Failed to add runtime coverage filters", "dotCover");
        return;
      }

      if (CoverageFiltersAffectResultsImmediately(snapshotContainer))
        return;

      var excludingNodesTask = excludeConfigurator.ExcludeNodes(optimizedNodeIds);
      showProgress(context, excludingNodesTask);
    }
  }
}
