/*
 * Opens selected snapshot artefacts in the standalone viewer, and shows the menu item only if at
 * least one of them can be opened there.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotInstantOpenInViewer", DotTraceActionText.OpenInViewer)]
  public class OpenInViewer : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var viewer = context.GetDotTraceComponent<OpenSnapshotUtil>();
      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);

      // The first artefact the viewer can open enables the action; a null or empty selection, or
      // one with none openable, hides the item and disables it.
      foreach (var artefact in artefacts.EmptyIfNull())
      {
        // ReSharper disable once PossibleNullReferenceException
        if (viewer.CanOpenInExternalViewer(artefact.Path))
        {
          return true;
        }
      }
      
      presentation.Visible = false;
      
      return false;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var openSnapshotUtil = context.GetDotTraceComponent<OpenSnapshotUtil>();
      var eventReason = context.GetDotTraceComponent<IdeOpenReason>();
      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);
      
      // Each selected artefact goes to the viewer together with the IDE open reason; unlike
      // export, no count prompt guards a large selection.
      foreach (var artefact in artefacts.EmptyIfNull())
      {
        // ReSharper disable once PossibleNullReferenceException
        artefact.OpenSnapshotInViewer(openSnapshotUtil, eventReason.Reason);
      }
    }
  }
}
