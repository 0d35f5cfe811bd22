using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  /// <summary>
  /// Limited to internal visibility zones.
  /// </summary>
  [Action("DotTraceVSCopySnapshotPathToClipboard", "Copy path", DefaultShortcutText = "Ctrl+C")]
  [ZoneMarker(typeof(IInternalVisibilityZone))]
  public class CopySnapshotPathToClipboardAction : IExecutableAction, IInsertLast<CommonSnapshotListContextMenu>
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Defers to the next handler unless exactly one artefact is selected, so Ctrl+C still works
      // elsewhere.
      return context.TryGetSingleArtefact() != null || nextUpdate();
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var artefact = context.TryGetSingleArtefact();
      // Rechecks because the selection may change between Update and Execute; without a single
      // artefact the next handler runs, as Update deferred to it.
      if (artefact == null)
      {
        nextExecute();
        return;
      }

      var clipboard = context.GetComponent<Clipboard>();
      
      // ReSharper disable once PossibleNullReferenceException
      clipboard.SetText(artefact.Path.FullPath);
    }
  }
}
