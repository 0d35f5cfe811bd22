/*
 * Turns a list of node ids from the snapshots list into a single data rule that carries the
 * matching artefacts. Each id is looked up in the id map given at construction.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Rd.Base;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotsList
{
  public class SnapshotsListDataRuleProvider
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<SnapshotsListDataRuleProvider>();
    private readonly IdMap<IArtefact> myIdMap;

    public SnapshotsListDataRuleProvider(IdMap<IArtefact> idMap)
    {
      myIdMap = idMap;
    }

    /// <summary>
    /// This is a lazy iterator, so nothing runs until it is enumerated. A null or empty id list
    /// yields no rule; any other list yields exactly one rule.
    /// </summary>
    public IEnumerable<IDataRule> GetDataRules([CanBeNull] List<string> nodeIds)
    {
      ourLogger.Trace("GetDataRules nodeIds:" + nodeIds.PrintToString());
      if (nodeIds.IsNullOrEmpty())
        yield break;

     // Ids missing from the map come back as null and are dropped, so ids [a, b] with only a in
     // the map give a one-item list.
     IEnumerable<IArtefact> artefacts = nodeIds.SelectNotNull(id =>
     {
       if (!myIdMap.TryGetNode(id, out var artefact))
         return null;

       return artefact;
     });
     
     yield return DefaultDataRules.CreateDataRule(DotTraceIdeDataConstants.Artefacts, artefacts.AsList());
    }
  }
}
