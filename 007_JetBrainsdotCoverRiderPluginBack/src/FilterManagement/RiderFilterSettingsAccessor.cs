/*
 * Reads and writes coverage filters kept in settings as indexed entries, each keyed by a filter
 * string with a boolean enabled flag. Reads go through a live store bound to the current
 * solution's context, so they follow the solution while one is open. AddExcludeCoverageFilters
 * writes through a transient store bound to the open solution, or application-wide when there is
 * none. The constructor subscribes to changes of all three indexed entries and fires
 * FilterSettingsChanged on any of them, so consumers can re-read GetCoverageFilters or
 * GetAttributeFilters.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel.DataContext;

namespace JetBrains.dotCover.RiderPlugin.Backend.FilterManagement
{
  /// <summary>
  /// Declared with IHideImplementation of FilterSettingsAccessor, so component resolution uses this
  /// class in its place for the filter interfaces.
  /// </summary>
  [ShellComponent]
  public class RiderFilterSettingsAccessor : IFilterSettingsAccessor, IFiltersProvider,
    IHideImplementation<FilterSettingsAccessor>
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly ISolutionStateTracker mySolutionStateTracker;
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;
    private readonly SettingsIndexedEntry myIncludeCoverageFiltersSettingsEntry;
    private readonly SettingsIndexedEntry myExcludeCoverageFiltersSettingsEntry;
    private readonly SettingsIndexedEntry myExcludeAttributeFiltersSettingsEntry;

    public RiderFilterSettingsAccessor(Lifetime lifetime, ISettingsStore settingsStore, ISolutionStateTracker solutionStateTracker)
    {
      mySettingsStore = settingsStore;
      mySolutionStateTracker = solutionStateTracker;
      // Bound live, so the solution's layer is read over the others while a solution is open.
      myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime,
        ContextRange.Smart(() => solutionStateTracker.Solution?.ToDataContext()));
      // The schema entries are resolved once and reused both for the change subscriptions and for
      // every enumeration.
      myIncludeCoverageFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.IncludeCoverageFiltersExpression);
      myExcludeCoverageFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.ExcludeCoverageFiltersExpression);
      myExcludeAttributeFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.ExcludeAttributeFiltersExpression);

      FilterSettingsChanged = new SimpleSignal(lifetime, "RiderFilterSettingsAccessor.FilterSettingsChanged");
      // All three entries fire the same signal, so a listener can't tell which list changed and
      // has to re-read every set it uses.
      foreach (var entry in new[] {myIncludeCoverageFiltersSettingsEntry, myExcludeCoverageFiltersSettingsEntry, myExcludeAttributeFiltersSettingsEntry})
        myContextBoundSettingsStore.AdviseChange(lifetime, entry, FilterSettingsChanged.Fire);
    }

    public CoverageFilterSet GetCoverageFilters()
    {
      var includedCoverageFilters = new List<CoverageFilter>();
      var excludedCoverageFilters = new List<CoverageFilter>();

      // Keys are filter strings and values are enabled flags; disabled entries are skipped, and
      // keys the parser rejects are dropped, so a malformed stored string does not fail the call.
      foreach (var keyValue in myContextBoundSettingsStore.EnumIndexedValues(myIncludeCoverageFiltersSettingsEntry,
        null))
      {
        var (key, value) = keyValue;
        if (!(bool)value) continue;

        if (CoverageFilterSettingsStringParser.TryParse((string)key, out var coverageFilter))
          includedCoverageFilters.Add(coverageFilter);
      }

      foreach (var keyValue in myContextBoundSettingsStore.EnumIndexedValues(myExcludeCoverageFiltersSettingsEntry,
        null))
      {
        var (key, value) = keyValue;
        if (!(bool)value) continue;

        if (CoverageFilterSettingsStringParser.TryParse((string)key, out var coverageFilter))
          excludedCoverageFilters.Add(coverageFilter);
      }

      // With no stored entries both lists are empty rather than null.
      return new CoverageFilterSet(includedCoverageFilters, excludedCoverageFilters, null);
    }

    public AttributeFilterSet GetAttributeFilters()
    {
      var attributeFilters = new List<AttributeFilter>();

      foreach (var keyValue in myContextBoundSettingsStore.EnumIndexedValues(myExcludeAttributeFiltersSettingsEntry,
        null))
      {
        var (key, value) = keyValue;
        if (!(bool)value) continue;

        var classMask = (string)key;
        // Empty keys are skipped; each mask that is kept becomes an enabled attribute filter.
        if (classMask.Length == 0) continue;

        attributeFilters.Add(new AttributeFilter(classMask, true));
      }

      return new AttributeFilterSet(attributeFilters);
    }

    public void AddExcludeCoverageFilters(CoverageFilter[] filters)
    {
      // The solution is checked on each call, so the same filters are written in the solution's
      // context or application-wide depending on whether a solution is open at that moment.
      var contextRange = mySolutionStateTracker.Solution != null
        ? ContextRange.Smart(mySolutionStateTracker.Solution.ToDataContext())
        : ContextRange.ApplicationWide;

      // A transient binding serves just this batch of writes, unlike the live binding kept for
      // reads; each filter is turned into its settings string and stored as enabled, so re-adding
      // an existing filter only sets it to true again.
      var contextBoundSettingsStore = mySettingsStore.BindToContextTransient(contextRange);
      foreach (var filter in filters)
      {
        contextBoundSettingsStore.SetIndexedValue(FilteringSettings.ExcludeCoverageFiltersExpression,
          CoverageFilterSettingsStringParser.ToSettingsString(filter), true);
      }
    }

    /// <summary>
    /// Created in the constructor on the component lifetime and fired by the change subscriptions
    /// on the three filter entries.
    /// </summary>
    public ISimpleSignal FilterSettingsChanged { get; }
  }
}
