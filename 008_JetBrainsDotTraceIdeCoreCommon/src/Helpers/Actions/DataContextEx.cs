/*
 * Reads the selected artefact list from an action data context, giving the single-artefact and
 * non-empty checks that the snapshot list actions use.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class DataContextEx
  {
    [CanBeNull]
    public static IArtefact TryGetSingleArtefact([NotNull] this IDataContext context)
    {
      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);
      // Two or more artefacts return null just as none do, so callers act only on a lone
      // selection.
      if (artefacts != null && artefacts.Count == 1)
      {
        return artefacts[0];
      }

      return null;
    }

    public static bool HasArtifacts([NotNull] this IDataContext context)
    {
      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      var artefacts = context.GetData(DotTraceIdeDataConstants.Artefacts);
      return artefacts != null && artefacts.Count > 0;
    }
  }
}
