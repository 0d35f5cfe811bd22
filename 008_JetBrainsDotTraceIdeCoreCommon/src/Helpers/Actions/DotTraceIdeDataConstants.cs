/*
 * Declares the data context key through which actions read the selected snapshot artefacts as a
 * read-only list.
 */
using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.Profiler.ProfilingSessions.Sessions;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public class DotTraceIdeDataConstants
  {
    public static readonly DataConstant<IReadOnlyList<IArtefact>> Artefacts = new DataConstant<IReadOnlyList<IArtefact>>("DotTraceArtefacts");
  }
}
