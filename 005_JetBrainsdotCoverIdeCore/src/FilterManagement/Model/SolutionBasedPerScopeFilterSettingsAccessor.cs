/*
 * Adds a solution-local scope to the per-scope filter accessor, with coverage and attribute
 * filters stored as XML strings in the shared solution settings. When a solution opens, a child
 * lifetime is defined and each XML setting is bound two ways to an in-memory filter-set property,
 * using the base class's parse and save functions. Each new stored value raises the base change
 * notification. On close that lifetime is terminated and both properties are set to null. The
 * solution-local scope is listed, read and written only while a solution is open; every other
 * scope is passed to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.dotCover.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.dotCover.WorkspaceTransfer;
using JetBrains.dotCover.ClientCore.Filtering.Model.Interface;
using JetBrains.Util;
using JetBrains.Util.Dds;

namespace JetBrains.dotCover.Ide.Core.FilterManagement.Model
{
  /// <summary>
  /// Two string entries, both defaulting to the empty string, hold the serialized coverage and
  /// attribute filters for the solution-local scope.
  /// </summary>
  [SettingsKey(typeof(JetBrains.Application.Settings.WellKnownRootKeys.EnvironmentSettings), "Solution-based coverage and attribute filters' settings")]
  public class FilterSettingsManagerSettings
  {
    [SettingsEntry("", "Coverage filters")]
    public readonly string CoverageFilterXml;
    [SettingsEntry("", "Attribute filters")]
    public readonly string AttributeFilterXml;
  }

  [ShellComponent]
  public class SolutionBasedPerScopeFilterSettingsAccessor : 
    PerScopeFilterSettingsAccessor
  {
    /// <summary>
    /// Component lifetime and the parent of each per-solution lifetime defined in
    /// InitSolutionSettings.
    /// </summary>
    private readonly Lifetime myLifetime;
    [NotNull] private readonly ISolutionStateTracker mySolutionStateTracker;
    /// <summary>
    /// Null until a solution is first opened. After a close it still holds the terminated
    /// definition, and the next open replaces it.
    /// </summary>
    [CanBeNull] private LifetimeDefinition mySolutionLifetimeDefinition;

    /// <summary>
    /// In-memory filters for the solution-local scope; a null value means no solution-local filters
    /// are available.
    /// </summary>
    [NotNull] private readonly IProperty<CoverageFilterSet> mySolutionCoverageFilters;
    [NotNull] private readonly IProperty<AttributeFilterSet> mySolutionAttributeFilters;

    public SolutionBasedPerScopeFilterSettingsAccessor(Lifetime lifetime,
                                                       [NotNull] ISolutionStateTracker solutionStateTracker,
                                                       [NotNull] IGlobalSettingsProvider globalSettingsProvider,
                                                       [NotNull] IGeneratedCodeFiltersProvider generatedCodeFiltersProvider) :
      base(lifetime, globalSettingsProvider, generatedCodeFiltersProvider)
    {
      if (globalSettingsProvider == null) throw new ArgumentNullException(nameof(globalSettingsProvider));
      if (generatedCodeFiltersProvider == null) throw new ArgumentNullException(nameof(generatedCodeFiltersProvider));
      myLifetime = lifetime;
      mySolutionStateTracker = solutionStateTracker ?? throw new ArgumentNullException(nameof(solutionStateTracker));

      mySolutionCoverageFilters = new Property<CoverageFilterSet>(lifetime, "SolutionCoverageFilters");
      mySolutionAttributeFilters = new Property<AttributeFilterSet>(lifetime, "SolutionAttributeFilters");

      // A solution that is already open when this component is built raises no AfterSolutionOpened
      // event, so its settings are bound here directly.
      if (solutionStateTracker.Solution != null)
        InitSolutionSettings(solutionStateTracker.Solution);

      solutionStateTracker.AfterSolutionOpened.Advise(lifetime, InitSolutionSettings);
      solutionStateTracker.BeforeSolutionClosed.Advise(lifetime, solution => ClearSolutionSettings());
    }

    private void InitSolutionSettings(ISolution solution)
    {
      // Nested in the component lifetime, so terminating it on close drops every binding and
      // subscription made below without ending the component.
      mySolutionLifetimeDefinition = Lifetime.Define(myLifetime);

      var settingsStore = solution.GetComponent<ISharedSolutionSettingsProvider>();

      // The property may be null; the binding is then skipped and the in-memory filters stay null.
      var coverageFiltersProperty =
        settingsStore.GetValueProperty<FilterSettingsManagerSettings, string>(mySolutionLifetimeDefinition.Lifetime, key => key.CoverageFilterXml);
      if (coverageFiltersProperty != null)
      {
        // Stored XML is parsed into the filter set, and a filter set assigned to the in-memory
        // property is saved back as XML.
        PropertyBinding.CreateBidirectional(mySolutionLifetimeDefinition.Lifetime, coverageFiltersProperty, mySolutionCoverageFilters,
                                            PerScopeFilterSettingsAccessor.ParseCoverageFilters, PerScopeFilterSettingsAccessor.SaveCoverageFilters);

        // Any new stored value raises the base class's change notification, whether it was edited
        // in settings or written back through the binding.
        coverageFiltersProperty.Change.Advise_HasNew(mySolutionLifetimeDefinition.Lifetime, FireFilterSettingsChanged);
      }

      // Same wiring as for coverage filters, applied to attribute filters.
      var attributeFiltersProperty =
        settingsStore.GetValueProperty<FilterSettingsManagerSettings,string>(mySolutionLifetimeDefinition.Lifetime, key => key.AttributeFilterXml);
      if (attributeFiltersProperty != null)
      {
        PropertyBinding.CreateBidirectional(mySolutionLifetimeDefinition.Lifetime, attributeFiltersProperty, mySolutionAttributeFilters,
                                            PerScopeFilterSettingsAccessor.ParseAttributeFilters,
                                            PerScopeFilterSettingsAccessor.SaveAttributeFilters);

        attributeFiltersProperty.Change.Advise_HasNew(mySolutionLifetimeDefinition.Lifetime, FireFilterSettingsChanged);
      }
    }

    private void ClearSolutionSettings()
    {
      // Nothing is bound yet if no solution was ever opened.
      if (mySolutionLifetimeDefinition == null)
        return;

      // The bindings are dropped before the values are nulled, so the nulls below are not saved
      // back to the solution settings.
      mySolutionLifetimeDefinition.Terminate();
      mySolutionCoverageFilters.Value = null; // reset to fallback
      mySolutionAttributeFilters.Value = null; // reset to fallback
    }

    /// <summary>
    /// SolutionLocal is appended after the base scopes only while a solution is open. ToArray
    /// captures the result at call time.
    /// </summary>
    public override IEnumerable<FilterScope> GetAvailableScopes()
    {
      if (mySolutionStateTracker.Solution != null)
      {
        return base.GetAvailableScopes().Concat(FilterScope.SolutionLocal).ToArray();
      }

      return base.GetAvailableScopes();
    }

    /// <summary>
    /// The base class is asked first. Only SolutionLocal is answered here, and the result is false
    /// when no solution is open or its setting was unavailable.
    /// </summary>
    public override bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters)
    {
      if (base.TryGetCoverageFiltersForScope(scope, out filters))
        return true;

      // Clears whatever the failed base lookup left in the out parameter.
      filters = null;

      if (scope != FilterScope.SolutionLocal)
        return false;

      filters = mySolutionCoverageFilters.Value;
      return filters != null;
    }

    /// <summary>
    /// Setting SolutionLocal with no open solution throws. Otherwise the new value flows through
    /// the binding into the solution settings XML.
    /// </summary>
    public override void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters)
    {
      if (scope == FilterScope.SolutionLocal)
      {
        if (mySolutionStateTracker.Solution == null)
          throw new ApplicationException("Solution not opened");
        mySolutionCoverageFilters.SetValue(filters);
      }
      else
        base.SetCoverageFiltersForScope(scope, filters);
    }

    /// <summary>
    /// Same lookup order as TryGetCoverageFiltersForScope, applied to attribute filters.
    /// </summary>
    public override bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters)
    {
      if (base.TryGetAttributeFiltersForScope(scope, out filters))
        return true;

      filters = null;

      if (scope != FilterScope.SolutionLocal)
        return false;

      filters = mySolutionAttributeFilters.Value;
      return filters != null;
    }

    /// <summary>
    /// Same rules as SetCoverageFiltersForScope, applied to attribute filters.
    /// </summary>
    public override void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters)
    {
      if (scope == FilterScope.SolutionLocal)
      {
        if (mySolutionStateTracker.Solution == null)
          throw new ApplicationException("Solution not opened");
        mySolutionAttributeFilters.SetValue(filters);
      }
      else
        base.SetAttributeFiltersForScope(scope, filters);
    }
  }
}
