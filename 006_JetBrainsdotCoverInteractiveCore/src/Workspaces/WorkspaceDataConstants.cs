using JetBrains.Application.DataContext;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Interactive.Core.Workspaces
{
  public static class WorkspaceDataConstants
  {
    /// <summary>
    /// The workspace whose view has the focus where an action is invoked.
    /// </summary>
    public static readonly DataConstant<WorkspaceId> FocusedWorkspaceId = new DataConstant<WorkspaceId>("Workspace.FocusedWorkspaceId");
  }
}
