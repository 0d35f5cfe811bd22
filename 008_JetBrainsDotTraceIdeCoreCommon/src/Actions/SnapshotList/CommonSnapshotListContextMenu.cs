/*
 * Declares a context-menu action group whose constructor parameters name the open, export and
 * delete actions it holds.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [ActionGroup]
  public class CommonSnapshotListContextMenu : IAction
  {
    public CommonSnapshotListContextMenu(OpenInViewer openInViewer, ExportSnapshot exportSnapshot, DeleteNodeAction deleteNode) 
    {
      
    }
  }
}
