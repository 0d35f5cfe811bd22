/*
 * Exports each selected snapshot artefact through the shared export logic, asking the user first
 * when more than the threshold are selected.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Features.Export;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotTraceVSExportSnapshot", "Export", Id = 80107)]
  public class ExportSnapshot : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Enabled only when at least one artefact is selected and the export logic also allows it;
      // on an empty selection the && skips that second check.
      return context.HasArtifacts() && ExportSnapshotLogic.Update(context);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);
      var count = artefacts?.Count ?? 0;

      // A count of 6 or more shows a yes/no prompt, and answering No aborts the whole export.
      if (MultipleSnapshotsActions.TooManyToExport(count))
      {
        return;
      }

      foreach (var artefact in artefacts.EmptyIfNull())
      {
        // ReSharper disable once PossibleNullReferenceException
        ExportSnapshotLogic.Execute(context, artefact.Path, artefact.CreateExportFileName());
      }
    }
  }
}
