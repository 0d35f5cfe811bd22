/*
 * Snapshot-level presenter for the coverage tree's exclusion state. The constructor pushes the
 * HideAutoProperties setting into the auto-properties configurator on each change. It pushes the
 * file-mask settings into the documents configurator now and on each FilteringSettings change. Two
 * cached flags report whether nodes are hidden manually or by settings. A tree-structure change
 * clears both and fires ExcludedNodesChanged so listeners read them again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.Progress;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.Utils;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Presenters
{
  [SnapshotPresentationComponent]
  public class FilterableCoverageTreeFeaturePresenter : IManualFilterFeaturePresenter
  {
    private readonly IAutoPropertiesFilterConfigurator myAutoPropertiesFilterConfigurator;
    private readonly IDocumentsFilterConfigurator myDocumentsFilterConfigurator;
    private readonly IManualNodesFilterConfigurator myManualNodesFilterConfigurator;
    private readonly UITaskExecutor myUITaskExecutor;
    private readonly ILogger myLogger;
    /// <summary>
    /// Null means not computed yet. The properties fill these flags lazily and the
    /// structure-changed handler clears them.
    /// </summary>
    private bool? myHasManuallyExcludedNodes;
    private bool? myHasNodesExcludedByFilteringSettings;


    public FilterableCoverageTreeFeaturePresenter(Lifetime lifetime,
      [NotNull] ICoverageTreeStructureProvider coverageTreeStructureProvider,
      [NotNull] IAutoPropertiesFilterConfigurator autoPropertiesFilterConfigurator,
      [NotNull] IDocumentsFilterConfigurator documentsFilterConfigurator,
      [NotNull] IManualNodesFilterConfigurator manualNodesFilterConfigurator,
      [NotNull] IWorkspaceSignalReceiver signalReceiver,
      [NotNull] UITaskExecutor uiTaskExecutor,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IThreading threading,
      [NotNull] ILogger logger)
    {
      autoPropertiesFilterConfigurator.ThrowIfNull("autoPropertiesFilterConfigurator");
      settingsStore.ThrowIfNull(nameof(settingsStore));
      threading.ThrowIfNull(nameof(threading));

      signalReceiver.ThrowIfNull(nameof(signalReceiver));

      myAutoPropertiesFilterConfigurator = autoPropertiesFilterConfigurator.ThrowIfNull("autoPropertiesFilterConfigurator");
      myDocumentsFilterConfigurator = documentsFilterConfigurator.ThrowIfNull("documentsFilterConfigurator");
      myManualNodesFilterConfigurator = manualNodesFilterConfigurator.ThrowIfNull(nameof(manualNodesFilterConfigurator));
      myUITaskExecutor = uiTaskExecutor.ThrowIfNull(nameof(uiTaskExecutor));
      myLogger = logger.ThrowIfNull(nameof(logger));

      // The signal must exist before the structure-changed subscription below, whose handler fires
      // it.
      ExcludedNodesChanged = new SimpleSignal(lifetime, "FilterableCoverageTreeFeatureViewModel:HasManuallyExcludedNodesChanged");

      // The binding is live and application-wide, so later edits to these settings are seen.
      var contextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);

      var property = contextBoundSettingsStore.GetValueProperty<FilteringSettings, bool>(lifetime, k => k.HideAutoProperties);
      // Each new HideAutoProperties value is forwarded to the configurator for the presenter's
      // lifetime.
      property.Change.Advise_HasNew(lifetime, args => autoPropertiesFilterConfigurator.SetHideAutoProperties(args.New));

      coverageTreeStructureProvider.GetStructureChangedSignalId().Advise(lifetime, signalReceiver, () =>
      {
        // Both flags are dropped rather than recomputed, so the configurators are asked again only
        // when a property is next read.
        myHasManuallyExcludedNodes = null;
        myHasNodesExcludedByFilteringSettings = null;

        ExcludedNodesChanged.Fire();
      });

      // This call applies the current masks, and the subscription below handles later changes.
      UpdateDocumentsFilter(contextBoundSettingsStore);
      // Any change under the FilteringSettings key re-reads all masks. The update runs as a task
      // under Scheduling.MainGuard, tied to the presenter's lifetime.
      contextBoundSettingsStore.AdviseChange(lifetime, settingsStore.Schema.GetKey<FilteringSettings>(), () => threading.Tasks.StartNew(lifetime, Scheduling.MainGuard, () => {
        UpdateDocumentsFilter(contextBoundSettingsStore);
      }));
    }

    public bool HasNodesExcludedByFilteringSettings
    {
      get {
        // The flag is true if either the document-mask or the auto-property configurator hides
        // something. Because || short-circuits, the auto-property configurator is asked only when
        // documents hide nothing.
        if (myHasNodesExcludedByFilteringSettings == null)
          myHasNodesExcludedByFilteringSettings = myDocumentsFilterConfigurator.HasCurrentlyExcludedNodes() || myAutoPropertiesFilterConfigurator.HasCurrentlyExcludedNodes();
        return myHasNodesExcludedByFilteringSettings.Value;
      }
    }

    public bool HasManuallyExcludedNodes
    {
      get
      {
        // Same lazy caching as above, backed only by the manual-nodes configurator.
        if (myHasManuallyExcludedNodes == null)
          myHasManuallyExcludedNodes = myManualNodesFilterConfigurator.HasCurrentlyExcludedNodes();
        return myHasManuallyExcludedNodes.Value;
      }
    }
    public ISimpleSignal ExcludedNodesChanged { get; }

    public void ResetManuallyExcludedNodes()
    {
      var resetExcludedNodesTask = myManualNodesFilterConfigurator.ResetExcludedNodes();
      ShowProgress(resetExcludedNodesTask);
    }

    private void UpdateDocumentsFilter([NotNull] IContextBoundSettingsStore contextBoundSettingsStore)
    {
      var fileMasksEntry = contextBoundSettingsStore.Schema.GetIndexedEntry(FilteringSettings.FileMasksExpression);
      // Only keys whose boolean value is true are kept. For example, entries {"A": true, "B":
      // false} pass only "A".
      var documentMasks = contextBoundSettingsStore.EnumIndexedValues(fileMasksEntry).Where(p => (bool)p.Value).Select(p => (string)p.Key).ToArray();
      myDocumentsFilterConfigurator.SetFilteredDocumentMasks(documentMasks);
    }

    /// <summary>
    /// Same flow as the base action's helper: progress set to half, a blocking wait for the task,
    /// then logging and an error box on failure. Here it uses the injected logger.
    /// </summary>
    private void ShowProgress(Task task)
    {
      string errorMessage = null;

      myUITaskExecutor.FreeThreaded.ExecuteTask("Resetting excluded nodes", TaskCancelable.No, progress =>
      {
        try
        {
          using (progress)
          {
            progress.Start(2);
            progress.Advance(1);

            task.Wait();
          }
        }
        catch (System.AggregateException e)
        {
          myLogger.LogAggregatedException(e);

          errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
        }
        catch (System.Exception e)
        {
          myLogger.Error(e);

          errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
        }
      });

      if (!string.IsNullOrEmpty(errorMessage))
        MessageBox.ShowError(errorMessage, "dotCover");
    }
  }
}
