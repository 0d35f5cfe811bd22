using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  /// <summary>
  /// The context menu of the snapshot list: the common snapshot actions and copying the path.
  /// </summary>
  [ActionGroup]
  public class RiderSnapshotListContextMenu : IAction
  {
    public RiderSnapshotListContextMenu(OpenInViewer openInViewer, ExportSnapshot exportSnapshot, DeleteNodeAction deleteNode, CopySnapshotPathToClipboardAction copySnapshotPath)
    {
    }
  }

  /// <summary>
  /// The snapshot list's menu for opening a snapshot file.
  /// </summary>
  [ActionGroup]
  public class RiderSnapshotListOpenFromDialog : IAction
  {
  }

  /// <summary>
  /// The context menu of the snapshot list in the profiling controller.
  /// </summary>
  [ActionGroup]
  public class RiderControllerSnapshotListContextMenu : IAction
  {
    public RiderControllerSnapshotListContextMenu(OpenInViewer openInViewer, DeleteNodeAction deleteNode)
    {
    }
  }
}
