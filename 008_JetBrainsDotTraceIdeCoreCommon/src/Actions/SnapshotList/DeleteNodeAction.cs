/*
 * Registers the Delete-key action for selected snapshots; its Update and Execute logic comes from
 * DeleteNodeBase.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotInstantDeleteNode", "Delete", Id = 80104, DefaultShortcutText = "Delete")]
  public class DeleteNodeAction : DeleteNodeBase, IExecutableAction
  {
  }
}
