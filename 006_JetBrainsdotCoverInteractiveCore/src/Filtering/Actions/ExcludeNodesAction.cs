/*
 * Menu action that hides the coverage-tree nodes selected in the focused workspace from the shown
 * results. Update enables it only when the snapshot offers a manual-node filter configurator, a
 * selection exists and the configurator accepts it. Execute repeats the lookups, starts the
 * exclusion task and waits on it through the base class's progress dialog.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.Progress;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions
{
  [Action("Exclude from Coverage Results", Id = 7124)]
  public class ExcludeNodesAction : ExcludeNodesActionBase, IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // No focused workspace, no snapshot or no component each give a null configurator, which
      // disables the action.
      var configurator = GetSnapshotContainer(context)?.TryGetComponent<IManualNodesFilterConfigurator>();
      var actionNodeIds = GetActiveNodeIds(context);

      return configurator != null && actionNodeIds != null && configurator.CanExcludeNodes(actionNodeIds);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var configurator = GetSnapshotContainer(context)?.TryGetComponent<IManualNodesFilterConfigurator>();
      var actionNodeIds = GetActiveNodeIds(context);
      // Execute repeats the null checks on its own context, but it does not ask CanExcludeNodes
      // again.
      if (actionNodeIds == null || configurator == null)
        return;

      var excludingNodesTask = configurator.ExcludeNodes(actionNodeIds);
      ShowProgress(context, excludingNodesTask);
    }
  }
}
