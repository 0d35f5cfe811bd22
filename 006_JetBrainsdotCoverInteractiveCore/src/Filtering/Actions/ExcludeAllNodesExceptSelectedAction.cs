/*
 * Menu action that excludes every coverage tree node except the selected ones. Update and Execute
 * both fetch the manual nodes filter configurator from the snapshot container and the active node
 * ids, using base-class helpers. Both require the configurator and the ids to be present and
 * CanExcludeAllNodesExcept to return true. Execute then hands the operation returned by
 * ExcludeAllNodesExcept to ShowProgress.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions
{
  [Action("Exclude All But This", Id = 6287)]
  // ReSharper disable once UnusedMember.Global
  public class ExcludeAllNodesExceptSelectedAction : ExcludeNodesActionBase, IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var configurator = GetSnapshotContainer(context)?.TryGetComponent<IManualNodesFilterConfigurator>();
      var nodeIds = GetActiveNodeIds(context);

      // Returns false when any one of the three conditions fails, for example when no snapshot
      // container or configurator is available.
      return configurator != null && nodeIds != null && configurator.CanExcludeAllNodesExcept(nodeIds);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var configurator = GetSnapshotContainer(context)?.TryGetComponent<IManualNodesFilterConfigurator>();
      var nodeIds = GetActiveNodeIds(context);

      // Repeats the checks from Update, because the context can change between Update and Execute.
      if (configurator == null || nodeIds == null || !configurator.CanExcludeAllNodesExcept(nodeIds))
        return;

      ShowProgress(context, configurator.ExcludeAllNodesExcept(nodeIds));
    }
  }
}
