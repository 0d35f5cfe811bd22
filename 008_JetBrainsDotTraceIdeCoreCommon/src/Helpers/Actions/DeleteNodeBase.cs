/*
 * Deletes selected snapshot artefacts through the session remover; Update enables the action only
 * when a selection and a remover both exist.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public class DeleteNodeBase
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);
      // TryGet lets Update disable the action when no remover is available, while Execute fetches
      // it directly.
      var remover = context.TryGetDotTraceComponent<ISessionRemover>();

      return artefacts != null && artefacts.Count > 0 && remover != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var remover = context.GetDotTraceComponent<ISessionRemover>();
      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);

      // One artefact uses the single-snapshot confirmation and reports a failed delete; several
      // use the plural prompt.
      if (artefacts.Count == 1)
      {
        RemoveUtil.TryDeleteSnapshot(remover, artefacts[0]);
        return;
      }
      
      RemoveUtil.TryDeleteSnapshots(remover, artefacts);
    }
  }
}
