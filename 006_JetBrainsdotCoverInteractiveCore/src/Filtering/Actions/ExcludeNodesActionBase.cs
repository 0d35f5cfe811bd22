/*
 * Helpers shared by the exclusion actions. They read the tree's current selection and find the
 * snapshot container of the focused workspace. They also block in a progress dialog until an
 * exclusion task ends and report any failure in an error box. Subclasses use the first two to
 * decide availability and the third after starting work.
 */
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Progress;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.CoverageTree;
using JetBrains.dotCover.Interactive.Core.Workspaces;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Util;

using JetBrains.dotCover.Shared.Logging;
using JetBrains.Util.Logging;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Actions
{
  public abstract class ExcludeNodesActionBase
  {
    protected CoverageNodeId[] GetActiveNodeIds(IDataContext context)
    {
      // This returns null when the context has no selection. Otherwise it copies the IDs into an
      // array, which may be empty.
      return context.GetData(CoverageTreeDataConstant.SELECTED_NODES)?.ToArray();
    }

    protected ILightContainer GetSnapshotContainer(IDataContext context)
    {
      var focusedWorkspaceId = context.GetData(WorkspaceDataConstants.FocusedWorkspaceId);
      // Workspaces are matched by their WorkspaceId component. A missing registry or no match
      // yields null.
      var workspace = context.TryGetComponent<IWorkspacesRegistry>()?.Workspaces.FirstOrDefault(w => w.GetComponent<WorkspaceId>() == focusedWorkspaceId);

      return workspace?.SnapshotContainer.Value;
    }

    protected void ShowProgress(IDataContext dataContext, Task task)
    {
      string errorMessage = null;
      var uiTaskExecutor = dataContext.GetComponent<UITaskExecutor>();

      // The lambda captures errorMessage, which is checked after ExecuteTask returns.
      uiTaskExecutor.FreeThreaded.ExecuteTask("Excluding nodes", TaskCancelable.No, progress =>
      {
        try
        {
          using (progress)
          {
            // A plain Task reports no progress, so there are two steps with the first already
            // done. The bar sits at half until Wait returns.
            progress.Start(2);
            progress.Advance(1);

            task.Wait();
          }
        }
        catch (System.AggregateException e)
        {
          // Task.Wait wraps faults in AggregateException, and the second catch handles anything
          // else. Both log the error and turn it into a message for the user.
          Logger.GetLogger(GetType()).LogAggregatedException(e);
          errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
        }
        catch (System.Exception e)
        {
          Logger.GetLogger(GetType()).Error(e);
          errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
        }
      });

      if (!string.IsNullOrEmpty(errorMessage))
        MessageBox.ShowError(errorMessage, "dotCover");
    }
  }
}
