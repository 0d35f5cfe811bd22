/*
 * Menu action that hides the selected nodes and also adds runtime coverage filters for them.
 * Update requires a focused snapshot and a non-empty selection. It also needs a filter adder and a
 * manual-node configurator that both accept the selection. Execute checks only the container and
 * selection, then hands all work to the shell-level routine along with the base class's progress
 * dialog.
 */
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Actions.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions
{
  [Action("Exclude and Create Runtime Coverage Filter", Id = 2827)]
  public class ExcludeNodesAndCreateCoverageFilterAction : ExcludeNodesActionBase, IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var container = GetSnapshotContainer(context);
      if (container == null)
        return false;

      var activeNodeIds = GetActiveNodeIds(context);
      // Unlike the plain exclude action, this one is disabled when the selection is empty.
      if (activeNodeIds.IsNullOrEmpty())
        return false;

      var coverageFiltersAdder = container.TryGetComponent<ICoverageFiltersAdder>();
      var excludeConfigurator = container.TryGetComponent<IManualNodesFilterConfigurator>();

      return coverageFiltersAdder != null && excludeConfigurator != null &&
             coverageFiltersAdder.CanAddFiltersByCoverageNodes(activeNodeIds) &&
             excludeConfigurator.CanExcludeNodes(activeNodeIds);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var container = GetSnapshotContainer(context);
      if (container == null)
        return;

      var activeNodeIds = GetActiveNodeIds(context);
      // An empty array still reaches the routine, which checks both components and their
      // Can-queries again itself.
      if (activeNodeIds == null)
        return;

      var routine = context.GetComponent<IExcludeNodesAndCreateCoverageFilterRoutine>();
      routine.Execute(container, activeNodeIds, context, ShowProgress);
    }
  }
}
