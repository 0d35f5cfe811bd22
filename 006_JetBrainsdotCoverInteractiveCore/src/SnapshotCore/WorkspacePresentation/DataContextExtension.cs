/*
 * Resolves the workspace presentation for the workspace focused in a data context. It reads the
 * focused workspace id, finds the presentations registry component and looks the id up there. It
 * returns null when the id is absent, the registry is missing or nothing is registered for that
 * id.
 */
using JetBrains.Application.DataContext;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Interactive.Core.Workspaces;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  public static class DataContextExtension
  {
    public static IWorkspacePresentation TryGetFocusedWorkspacePresentation(this IDataContext dataContext)
    {
      var focusedWorkspaceId = dataContext.GetData(WorkspaceDataConstants.FocusedWorkspaceId);
      if (focusedWorkspaceId == null)
        return null;

      var workspacePresentationsRegistry = dataContext.TryGetComponent<IWorkspacePresentationsRegistry>();
      if (workspacePresentationsRegistry == null)
        return null;

      return workspacePresentationsRegistry.TryGetWorkspacePresentation(focusedWorkspaceId);
    }
  }
}
