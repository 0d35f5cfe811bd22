/*
 * Lets the user narrow the coverage tree to chosen target frameworks. It keeps three views in
 * step: the AllItems and SelectedItems collections bound to the UI, the exclusions held by the
 * filter configurator, and the excluded frameworks saved in the snapshot presentation state. An
 * empty selection means no filter. Structure-change signals refresh AllItems from the
 * configurator, and handlers on AllItems adjust the selection. Handlers on SelectedItems then
 * update the configurator's exclusions and save them. The display properties are recomputed after
 * every change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Dependencies.Instances;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Shared.Utils;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering.TargetFrameworkFilter;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Presenters
{
  [SnapshotPresentationComponent]
  public class TargetFrameworkFilterFeaturePresenter : AAutomation, ITargetFrameworkFilterFeaturePresenter, IDisposable
  {
    /// <summary>
    /// Subscription that routes additions to and removals from SelectedItems into the handlers that
    /// change the configurator and save settings.
    /// </summary>
    [NotNull] private readonly IDisposable mySelectedItemsActivator;

    /// <summary>
    /// Subscription that keeps SelectedItems consistent as frameworks appear in or vanish from
    /// AllItems.
    /// </summary>
    [NotNull] private readonly IDisposable myAllItemsActivator;

    [NotNull] private readonly ISnapshotPresentationState mySnapshotPresentationState;
    [NotNull] private readonly ITargetFrameworkFilterConfigurator myTargetFrameworkFilterConfigurator;

    public TargetFrameworkFilterFeaturePresenter(Lifetime lifetime,
      [NotNull] ICoverageTreeStructureProvider coverageTreeStructureProvider,
      [NotNull] ITargetFrameworkFilterConfigurator targetFrameworkFilterConfigurator,
      [NotNull] ISnapshotPresentationState snapshotPresentationState,
      [NotNull] IWorkspaceSignalReceiver workspaceSignalReceiver)

    {
      coverageTreeStructureProvider.ThrowIfNull(nameof(coverageTreeStructureProvider));
      workspaceSignalReceiver.ThrowIfNull(nameof(workspaceSignalReceiver));
      mySnapshotPresentationState =
        snapshotPresentationState.ThrowIfNull(nameof(snapshotPresentationState));
      myTargetFrameworkFilterConfigurator =
        targetFrameworkFilterConfigurator.ThrowIfNull(nameof(targetFrameworkFilterConfigurator));
      Text = new Property<string>(lifetime, nameof(TargetFrameworkFilterFeaturePresenter) + ":Text",
        string.Empty);
      Description = new Property<string>(lifetime,
        nameof(TargetFrameworkFilterFeaturePresenter) + ":Description",
        string.Empty);
      Visible = new Property<bool>(lifetime, nameof(TargetFrameworkFilterFeaturePresenter) + ":Visible",
        false);
      AreAllSelected = new Property<bool>(lifetime,
        nameof(TargetFrameworkFilterFeaturePresenter) + ":AreAllSelected", false);

      AllItems = new BindableCollection<TargetFrameworkId>();
      // Created before the first UpdateAllItems, so frameworks found at construction already pass
      // through OnAllItemsAdded; the selection is still empty then, so they only refresh the
      // properties.
      myAllItemsActivator = ElementActioner<TargetFrameworkId>.Create(AllItems, OnAllItemsAdded,
        OnAllItemsRemoved);

      SelectedItems = new BindableCollection<TargetFrameworkId>();

      UpdateAllItems();
      RestoreSettings();
      UpdateCommonProperties();

      // Attached only after the initial restore, so the Reset calls in RestoreSettings set the
      // configurator directly instead of going through OnSelectedItemAdded and SaveSettings.
      mySelectedItemsActivator = ElementActioner<TargetFrameworkId>.Create(SelectedItems,
        OnSelectedItemAdded, OnSelectedItemsRemoved);

      // Every coverage tree structure change re-reads the framework list and refreshes the derived
      // properties.
      coverageTreeStructureProvider.GetStructureChangedSignalId().Advise(lifetime,
        workspaceSignalReceiver, Update);
    }

    #region ITargetFrameworkFilterFeaturePresenter Members

    public IProperty<string> Text { get; }

    public IProperty<string> Description { get; }

    public IProperty<bool> Visible { get; }

    public IProperty<bool> AreAllSelected { get; }

    public IBindableCollection<TargetFrameworkId> AllItems { get; }

    public IBindableCollection<TargetFrameworkId> SelectedItems { get; }

    #endregion

    private void RestoreSettings()
    {
      // Only saved frameworks still present in this snapshot count; stale entries are dropped.
      var excluded = mySnapshotPresentationState.ExcludedTargetFrameworks.Value
        .Intersect(AllItems)
        .ToArray();
      // Excluding none and excluding every framework both fall back to no filter with an empty
      // selection, so with {A, B} and {A, B} saved as excluded, the tree restores unfiltered.
      if (excluded.IsEmpty() ||
          excluded.Length == AllItems.Count)
      {
        myTargetFrameworkFilterConfigurator.Reset(EmptyArray.GetInstance<TargetFrameworkId>());
        SelectedItems.Reset(EmptyArray<TargetFrameworkId>.Instance);
      }
      else
      {
        // Otherwise the configurator excludes the saved set and the selection holds the rest: with
        // {A, B, C} and {B} saved, SelectedItems becomes {A, C}.
        myTargetFrameworkFilterConfigurator.Reset(excluded);
        SelectedItems.Reset(AllItems.Except(excluded));
      }
    }

    private void SaveSettings()
    {
      var oldExcluded = mySnapshotPresentationState.ExcludedTargetFrameworks.Value;
      var newExcluded = myTargetFrameworkFilterConfigurator.GetExcludedTargetFrameworks();
      // Compared as sets in both directions, so only a real change in membership writes the saved
      // value.
      if (newExcluded.Except(oldExcluded).Any() || oldExcluded.Except(newExcluded).Any())
        mySnapshotPresentationState.ExcludedTargetFrameworks.SetValue(newExcluded);
    }

    public void Dispose()
    {
      AllItems.Dispose();
      SelectedItems.Dispose();
      myAllItemsActivator.Dispose();
      mySelectedItemsActivator.Dispose();
    }

    private void OnAllItemsAdded(TargetFrameworkId framework)
    {
      // With a filter active, a newly appearing framework is selected, which includes it via
      // OnSelectedItemAdded; with an empty selection it is already included.
      if (SelectedItems.Count > 0 && !SelectedItems.Contains(framework))
        SelectedItems.Add(framework);

      UpdateCommonProperties();
    }

    private void OnAllItemsRemoved(TargetFrameworkId framework)
    {
      // Removing it fires OnSelectedItemsRemoved, which excludes it or, if it was the last
      // selected, clears the filter.
      if (SelectedItems.Contains(framework))
        SelectedItems.Remove(framework);

      UpdateCommonProperties();
    }

    private void OnSelectedItemAdded(TargetFrameworkId framework)
    {
      // The first selection after the unfiltered state switches to include-one: with {A, B, C} and
      // B just selected, A and C become excluded.
      if (SelectedItems.Count == 1)
        myTargetFrameworkFilterConfigurator.Reset(AllItems.Except(SelectedItems));
      else
        myTargetFrameworkFilterConfigurator.IncludeTargetFramework(framework);

      UpdateCommonProperties();
      SaveSettings();
    }

    private void OnSelectedItemsRemoved(TargetFrameworkId framework)
    {
      // Removing the last selected framework returns to the unfiltered state rather than excluding
      // everything.
      if (SelectedItems.Count == 0)
        myTargetFrameworkFilterConfigurator.Reset(EmptyArray<TargetFrameworkId>.Instance);
      else
        myTargetFrameworkFilterConfigurator.ExcludeTargetFramework(framework);

      UpdateCommonProperties();
      SaveSettings();
    }

    private void Update()
    {
      UpdateAllItems();
      UpdateCommonProperties();
    }

    private void UpdateAllItems()
    {
      var targetFrameworks = myTargetFrameworkFilterConfigurator.GetAllTargetFrameworks();

      var added = targetFrameworks
        .Except(AllItems)
        .ToArray();
      if (added.Any())
        AllItems.AddRange(added);

      var removed = AllItems
        .Except(targetFrameworks)
        .ToArray();
      if (removed.Any())
        AllItems.RemoveRange(removed);
    }

    private void UpdateCommonProperties()
    {
      // Hidden first so an empty framework list keeps the control hidden while the other
      // properties keep their previous values.
      Visible.Value = false;

      if (!IsReady())
        return;

      Visible.Value = HasDifferentItems();
      Text.Value = GetTitle();
      Description.Value = "Filter Coverage Tree by Target Framework";
      // Both an empty and a full selection mean every framework is included.
      AreAllSelected.Value = SelectedItems.Count == 0 || AllItems.Count == SelectedItems.Count;
    }

    private bool IsReady()
    {
      return AllItems.Count != 0;
    }

    private bool HasDifferentItems()
    {
      return AllItems.Count > 1;
    }

    private string GetTitle()
    {
      // With {A, B, C}: {} or {A, B, C} gives the all title, {B} gives B's short name, {A, C}
      // gives the count form with 2.
      if (AllItems.Count == SelectedItems.Count || SelectedItems.IsEmpty())
        return "All Target Frameworks";

      if (SelectedItems.Count == 1)
        return TargetFrameworkPresentableNameProvider.GetShortName(SelectedItems.First());

      return $"Multiple Target Frameworks ({SelectedItems.Count})";
    }
  }
}
