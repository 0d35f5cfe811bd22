/*
 * Confirms with the user and then deletes snapshots through a session remover; a declined prompt
 * deletes nothing.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class RemoveUtil
  {
    public static void TryDeleteSnapshot([NotNull] ISessionRemover remover, [NotNull] IArtefact artefact)
    {
      if (!MessageBox.ShowYesNo(UIResources.DeleteSnapshotConfirmationMessage, DotTraceActionText.ShowSnapshotList)) 
      {
        return;
      }
      
      // A false result from the remover is reported to the user in an error box.
      if (!remover.TryDeleteSnapshot(artefact))
      {
        MessageBox.ShowError(UIResources.DeleteSnapshotError, DotTraceActionText.ShowSnapshotList);
      }
    }
    
    public static void TryDeleteSnapshots([NotNull] ISessionRemover remover, [NotNull] IEnumerable<IArtefact> artefacts)
    {
      if (!MessageBox.ShowYesNo(UIResources.DeleteSnapshotsConfirmationMessage, DotTraceActionText.ShowSnapshotList)) 
      {
        return;
      }

      // Each artefact is attempted in turn after the single confirmation; unlike the
      // single-snapshot case, results are not reported.
      foreach (var snapshot in artefacts)
      {
        remover.TryDeleteSnapshot(snapshot);
      }
    }
  }
}
