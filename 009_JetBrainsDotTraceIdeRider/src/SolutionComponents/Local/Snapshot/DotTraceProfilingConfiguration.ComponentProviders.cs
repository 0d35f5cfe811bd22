/*
 * Feeds profiler state from the backend to the Rider frontend over the Rd host model. One
 * component flips the session launcher's can-start flag whenever the host reports profiling
 * disabled. The other publishes a snapshots view. It bridges either the solution's or all sessions
 * into one list and flattens their artefacts into list items. Adds and removes are batched into
 * the view's items. After each batch, or any sort change, it recomputes the view-to-model order.
 * An id map ties item ids back to artefacts for the context-menu data rules.
 */
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core.PathArgument.Constructor;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider.Helpers;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.Rd;
using JetBrains.DotTrace.Ide.Rider.SnapshotsList;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.DataRules;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Application.UI.CustomHints;
using JetBrains.Application.UI.SolutionsWindow;
using JetBrains.Application.UI.TreeView;
using JetBrains.Build;
using JetBrains.DotTrace.ActionManagement;
using JetBrains.DotTrace.Ide.Core.Common;
using JetBrains.DotTrace.Ide.Core.Common.Settings;
using JetBrains.DotTrace.Ide.Core.UnitTesting;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Activity.Profile;
using JetBrains.DotTrace.Ide.Rider.Activity.ProfileFramework;
using JetBrains.DotTrace.Ide.Rider.Runners;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.PlatformServices.Features;
using JetBrains.ProjectModel.RdFramework.Impl;
using JetBrains.Rd;
using JetBrains.Util.Extension;
using JetBrains.Profiler.Windows;
using JetBrains.RdFramework;
using JetBrains.ReSharper.Host.UI;
using System.Runtime.CompilerServices;
using JetBrains.Profiler.Configurations;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.IDE.UI.Descriptions;
using JetBrains.Util.Asserts;
using JetBrains.DotTrace.ActiveSessionsManager.Interfaces;
using JetBrains.Platform.RdFramework.Shell.Core.UI.Popups;
using JetBrains.DotTrace.Common;
using JetBrains.ReSharper.Host.Platform.Descriptions;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Common.Util.Units;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class CanStartProfilingProvider
  {
    public CanStartProfilingProvider(Lifetime lifetime, ICanStartProfilingFacade sessionLauncher,
      RiderDotTraceHost host)
    {
      // Inverted because the host sends "disabled" while the launcher takes "can start".
      host.RdHost.DisableProfiling.Advise(lifetime, t => { sessionLauncher.SetCanStart(!t); });
    }
  }
  
  [SolutionComponent]
  public class RiderDotTraceSnapshotListProvider
  {
    private const string SnapshotsList = nameof(SnapshotsList);
    /// <summary>
    /// Shared by the item builder and the data rule provider, so a frontend item id can be resolved
    /// back to its artefact.
    /// </summary>
    private readonly IdMap<IArtefact> myIdMap = new IdMap<IArtefact>();
    private GroupingEventForCollection<DotTraceSnapshotListItem> myGroupingEventForCollection;
    private readonly ILogger myLogger = Logger.GetLogger<RiderDotTraceSnapshotListProvider>();
    private readonly IconHost myIconHost;
    /// <summary>
    /// Taken once at construction, so size strings keep this culture even if the current culture
    /// changes later.
    /// </summary>
    private readonly CultureInfo myCulture = CultureInfo.CurrentCulture;

    public RiderDotTraceSnapshotListProvider(Lifetime lifetime, 
                                             RiderDotTraceHost host, 
                                             IIdeIntegrationSolutionSettingsProvider integrationSettings, 
                                             ISessionCollection allSnapshots, 
                                             ISolutionSessionsProvider solutionSnapshots,
                                             IconHost iconHost,
                                             IActionDefs actionDefs,
                                             SolutionDataRulesProvider solutionDataRulesProvider,
                                             IShellLocks locks)
    {
      myIconHost = iconHost;
      SnapshotsView snapshotsView = new SnapshotsView(SnapshotsList, actionDefs.GetActionId<RiderSnapshotListContextMenu>());
      host.RdHost.SnapshotsView.Value = snapshotsView;

      var sessions = new ListEvents<SessionData>(lifetime, "SessionsCollection");
      // Each option value gets its own lifetime. Switching the filter ends the previous bridge and
      // starts bridging the other source into the same sessions list.
      snapshotsView.FilterBySolution.View(lifetime, (optionLifetime, isFiltered) =>
      {
        if (isFiltered)
        {
          solutionSnapshots.Sessions.BridgeInto(optionLifetime, sessions);
        }
        else
        {
          allSnapshots.Sessions.BridgeInto(optionLifetime, sessions);
        }
      });
      integrationSettings.FilterSnapshotsBySolution.BindTwoWayRd(lifetime, snapshotsView.FilterBySolution);
      
      var artefacts = sessions.SelectMany(lifetime, s => s.Artifacts);
      // Item changes are grouped, with at most one outgoing batch every 100 ms, rather than pushed
      // to the frontend one by one.
      myGroupingEventForCollection = new GroupingEventForCollection<DotTraceSnapshotListItem>(lifetime, lt => locks.GroupingEvents[Rgc.Invariant].CreateEvent(lt,  "ArtifactsToUI", TimeSpan.FromMilliseconds(100)));
      myGroupingEventForCollection.TargetCollection = snapshotsView.Items;

     
      // Subscribed only after the grouping target is assigned, because the add handler enqueues
      // into it.
      artefacts.View(lifetime, OnArtefactAdd, OnArtefactRemove);
      
      // Default ordering is the first column, descending. With the comparer array below, that is
      // date with the newest snapshots first.
      snapshotsView.SortKeys.Value = new SortKey[]
      {
        new SortKey(0, OrderBy.Descending)
      };
      
      // A sort key's column number indexes into this array: 0 date, 1 application, 2 snapshot
      // type, 3 size in bytes, not the formatted size string. Application and type use ordinal
      // string comparison.
      var comparers = new []  {
        Comparer<DotTraceSnapshotListItem>.Create((x,y)=> x.Date.CompareTo(y.Date)),
        Comparer<DotTraceSnapshotListItem>.Create((x,y)=> string.Compare(x.Application, y.Application, StringComparison.Ordinal)),
        Comparer<DotTraceSnapshotListItem>.Create((x,y)=> string.Compare(x.SnapshotType, y.SnapshotType, StringComparison.Ordinal)),
        Comparer<DotTraceSnapshotListItem>.Create((x,y)=> x.Size.CompareTo(y.Size)),
      };
      
      // BeObservableList to ViewToModelMap used by frontend
      myGroupingEventForCollection.AfterOutgoingEvent = () =>
      {
        snapshotsView.ViewToModelMap.Value = myGroupingEventForCollection.TargetCollection.BuildViewToModelMap(
          snapshotsView.SortKeys.Value, comparers);
      };
      
      // Changes from frontend (column click event)
      snapshotsView.SortKeys.Advise(lifetime, (keys) =>
      {
        // A new sort order only re-maps the existing items. It does not wait for the next batch.
        snapshotsView.ViewToModelMap.Value =
          myGroupingEventForCollection.TargetCollection.BuildViewToModelMap(keys, comparers);
      });

      // Registered under the same identifier as the snapshots view.
      var dataRulesProvider = new SnapshotsListDataRuleProvider(myIdMap);
      solutionDataRulesProvider.RegisterDataRuleProvider(lifetime,
        SnapshotsList, (List<string> s) => dataRulesProvider.GetDataRules(s));
    }

    private void OnArtefactAdd(IArtefact artefact)
    {
      // The id is created before the item, so the id map already knows the artefact when the
      // frontend refers to it.
      string id = myIdMap.AddAndGenerateId(artefact);
      var item = BuildItem(id, artefact);
      myGroupingEventForCollection.EnqueueAdd(item);
    }

    private void OnArtefactRemove(IArtefact artefact)
    {
      myIdMap.RemoveByNode(artefact);
      // Items are matched by full path, not by id, so every queued or present item with that path
      // is removed.
      myGroupingEventForCollection.EnqueueRemoveAll(item => artefact.Path.FullPath == item.Path);
    }

    private DotTraceSnapshotListItem BuildItem(string id, [NotNull] IArtefact artefact)
    {
      var snapshotPath = artefact.Path.FullPath;
      var creationDate = artefact.ModificationTimeUtc;
      var snapshotType = artefact.ParentSession.GetProfilingTypeString();
      var appName = artefact.GetApplicationName();
      // Size is calculated once when the item is built and is not refreshed afterwards.
      var sizeInBytes = artefact.CalculateSize();
      var sizeString = FileSizeToStringConverter.Convert(sizeInBytes, myCulture);
      var icon = BuildIcon(artefact.ParentSession.Configuration);

      return new DotTraceSnapshotListItem(id, creationDate, snapshotPath, icon, appName, snapshotType, sizeInBytes, sizeString);
    }

    [NotNull]
    private IconModel BuildIcon(SessionConfiguration configuration)
    {
      return myIconHost.Transform(configuration.GetSmallAppTypeIcon());
    }
  }
}
