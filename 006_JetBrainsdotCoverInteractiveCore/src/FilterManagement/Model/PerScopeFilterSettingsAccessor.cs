/*
 * Stores coverage and attribute filter sets for the Solution scope only, keeping each in a
 * property bound both ways to an XML string in the global settings. Parsing and saving go through
 * the XML serializers, and a change to either stored string fires FilterSettingsChanged. At
 * construction, and again on each attribute-filter change, default and generated-code attribute
 * filters are added once each. The added masks are recorded in a separate settings string, so a
 * filter removed later is not added back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.dotCover.ClientCore.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Reflection;
using JetBrains.Lifetimes;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
  [ShellComponent]
  public class PerScopeFilterSettingsAccessor : IPerScopeFilterSettingsAccessor
  {
    private readonly Lifetime myLifetime;

    [NotNull]
    private readonly IGlobalSettingsProvider myGlobalSettingsProvider;

    [NotNull]
    private readonly IGeneratedCodeFiltersProvider myGeneratedCodeFiltersProvider;

    private readonly IProperty<CoverageFilterSet> myGlobalCoverageFilters;
    private readonly IProperty<
      AttributeFilterSet> myGlobalAttributeFilters;
    private readonly IProperty<string> myAppliedDefaultAttributeFilters;
    /// <summary>
    /// Solution is the only scope listed, and every Try and Set method below ignores other scopes,
    /// so FilterSettingsAccessor adds excludes to Solution unless GetAvailableScopes is overridden.
    /// </summary>
    private readonly IEnumerable<FilterScope> myAvailableScopes = new[]
      {
        FilterScope.Solution
      };

    /// <summary>
    /// The signal is wrapped with EnsureReadonly using this token, and FireFilterSettingsChanged
    /// passes the same token when it fires.
    /// </summary>
    private readonly ReadonlyToken myReadonlyToken = new ReadonlyToken("PerScopeFilterSettingsAccessor.Token");
    private readonly IEnumerable<string> myDefaultAttributeFilters = new[] {"System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute"};

    public PerScopeFilterSettingsAccessor(Lifetime lifetime,
      [NotNull] IGlobalSettingsProvider globalSettingsProvider,
      [NotNull] IGeneratedCodeFiltersProvider generatedCodeFiltersProvider)
    {
      myLifetime = lifetime;
      myGlobalSettingsProvider = globalSettingsProvider ?? throw new ArgumentNullException("globalSettingsProvider");
      myGeneratedCodeFiltersProvider = generatedCodeFiltersProvider ?? throw new ArgumentNullException("generatedCodeFiltersProvider");

      // These properties must exist before InitGlobalSettings binds them, because the bindings
      // write parsed settings values into them.
      myGlobalCoverageFilters = new Property<CoverageFilterSet>(lifetime, "GlobalCoverageFilters");
      myGlobalAttributeFilters = new Property<AttributeFilterSet>(
        lifetime, "GlobalAttributeFilters");
      myAppliedDefaultAttributeFilters = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.AppliedDefaultAttributeFilterString);

      FilterSettingsChanged = new SimpleSignal(lifetime, "FilterSettingsManager.FilterSettingsChanged").EnsureReadonly(lifetime, myReadonlyToken);

      InitGlobalSettings();

      // Runs after binding so the check sees the stored attribute filters; the Change handler
      // repeats it on every later change.
      SetDefaultGlobalAttributeFilterSettingsIfNeeded();
      myGlobalAttributeFilters.Change.Advise(lifetime, SetDefaultGlobalAttributeFilterSettingsIfNeeded);
    }

    protected void FireFilterSettingsChanged()
    {
      FilterSettingsChanged.Fire(true, myReadonlyToken);
    }

    private void InitGlobalSettings()
    {
      var coverageSetting = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.CoverageFilterXml);
      // GetValueProperty may return null. The coverage property then stays unbound and holds only
      // what SetCoverageFiltersForScope puts in it.
      if (coverageSetting != null)
      {
        PropertyBinding.CreateBidirectional(myLifetime, coverageSetting, myGlobalCoverageFilters, ParseCoverageFilters, SaveCoverageFilters);
        coverageSetting.Change.Advise_NoAcknowledgement(myLifetime, FireFilterSettingsChanged);
      }
      var attributeSetting = myGlobalSettingsProvider.GetValueProperty(myLifetime, (GlobalFilterSettingsManagerSettings key) => key.AttributeFilterXml);
      if (attributeSetting != null)
      {
        PropertyBinding.CreateBidirectional(myLifetime, attributeSetting, myGlobalAttributeFilters, ParseAttributeFilters, SaveAttributeFilters);
        attributeSetting.Change.Advise_NoAcknowledgement(myLifetime, FireFilterSettingsChanged);
      }
    }

    /// <summary>
    /// Adds each default or generated-code attribute filter once. A mask already listed as applied
    /// is skipped; one already present as a filter is listed as applied but not added again. New
    /// masks are appended to the applied list before the filters are set, because setting them
    /// re-enters this method through the change handler.
    /// </summary>
    private void SetDefaultGlobalAttributeFilterSettingsIfNeeded()
    {
      // A set, so a mask that is both a default and a generated-code mask is handled once.
      var excludeAttributes = myDefaultAttributeFilters.ToSet();
      excludeAttributes.AddRange(
        myGeneratedCodeFiltersProvider.GetAttributeFilters().Select(f => f.ClassMask));

      // The stored form is the masks joined by semicolons, the same form written back below.
      var appliedDefaultAttributeFilters = myAppliedDefaultAttributeFilters.Value.Split(';').ToList();
      foreach (var filter in appliedDefaultAttributeFilters)
        excludeAttributes.Remove(filter);
      if (excludeAttributes.IsEmpty())
        return;

      appliedDefaultAttributeFilters.AddRange(excludeAttributes);
      myAppliedDefaultAttributeFilters.Value = appliedDefaultAttributeFilters.AggregateString(";");

      // Matching here uses ClassMask alone and ignores the existing filter's other fields.
      if (myGlobalAttributeFilters.Value != null)
      {
        foreach (var filter in myGlobalAttributeFilters.Value.ExcludeFilters)
          excludeAttributes.Remove(filter.ClassMask);
      }
      if (excludeAttributes.IsEmpty())
        return;

      var attributeFilters = excludeAttributes.Select(classMask => new AttributeFilter(classMask, true));
      if (myGlobalAttributeFilters.Value == null)
        myGlobalAttributeFilters.Value = new AttributeFilterSet(attributeFilters);
      else
      {
        // New filters follow the existing ones, so existing [M1] with remaining {X} gives [M1, X].
        var curExcludeFilters = myGlobalAttributeFilters.Value.ExcludeFilters;
        myGlobalAttributeFilters.Value = new AttributeFilterSet(
          curExcludeFilters.Concat(attributeFilters));
      }
    }

    /// <summary>
    /// Null or empty XML returns null without parsing. An exception while parsing is caught by
    /// Logger.CatchIgnore, so malformed XML also returns null and the Solution scope then reports
    /// no coverage filters.
    /// </summary>
    protected static CoverageFilterSet ParseCoverageFilters(string xml)
    {
      CoverageFilterSet result = null;
      if (!string.IsNullOrEmpty(xml))
      {
        Logger.CatchIgnore(() =>
        {
          result = TypeConverterUtil.FromStringThruXml(
            xml,
            CoverageFilterSetXmlSerializer.ReadFromXml);
        });
      }
      return result;
    }

    /// <summary>
    /// A null set is saved as an empty string, which ParseCoverageFilters turns back into null. Any
    /// other set is written by the serializer, with "data" passed to ToStringThruXml.
    /// </summary>
    protected static string SaveCoverageFilters(CoverageFilterSet filters)
    {
      if (filters != null)
      {
        return TypeConverterUtil.ToStringThruXml(
          element => CoverageFilterSetXmlSerializer.WriteToXml(filters, element),
          "data");
      }
      return string.Empty;
    }

    /// <summary>
    /// Follows the same null, empty and failure rules as ParseCoverageFilters, using the attribute
    /// serializer.
    /// </summary>
    protected static AttributeFilterSet ParseAttributeFilters(string xml)
    {
      AttributeFilterSet result = null;
      if (!string.IsNullOrEmpty(xml))
      {
        Logger.CatchIgnore(() =>
        {
          result = TypeConverterUtil.FromStringThruXml(
            xml,
            AttributeFilterSetXmlSerializer.ReadFromXml);
        });
      }
      return result;
    }

    protected static string SaveAttributeFilters(AttributeFilterSet filters)
    {
      if (filters != null)
      {
        return TypeConverterUtil.ToStringThruXml(
          element => AttributeFilterSetXmlSerializer.WriteToXml(filters, element),
          "data");
      }
      return string.Empty;
    }

    /// <summary>
    /// Virtual, so overrides may report more scopes, but the base Try and Set methods still serve
    /// only Solution.
    /// </summary>
    public virtual IEnumerable<FilterScope> GetAvailableScopes()
    {
      return myAvailableScopes;
    }

    /// <summary>
    /// Returns false for any scope but Solution, and also for Solution when no set is stored or the
    /// stored XML did not parse.
    /// </summary>
    public virtual bool TryGetCoverageFiltersForScope(FilterScope scope, out CoverageFilterSet filters)
    {
      filters = null;
      if (scope != FilterScope.Solution)
        return false;
      filters = myGlobalCoverageFilters.Value;
      return filters != null;
    }

    /// <summary>
    /// Other scopes are ignored without error. For Solution, the value also reaches the settings
    /// string through the binding when one was created.
    /// </summary>
    public virtual void SetCoverageFiltersForScope(FilterScope scope, CoverageFilterSet filters)
    {
      if (scope != FilterScope.Solution)
        return;
      myGlobalCoverageFilters.SetValue(filters);
    }

    public virtual bool TryGetAttributeFiltersForScope(FilterScope scope, out AttributeFilterSet filters)
    {
      filters = null;
      if (scope != FilterScope.Solution)
        return false;
      filters = myGlobalAttributeFilters.Value;
      return filters != null;
    }

    /// <summary>
    /// Setting a value here also runs the default-filter check, through the attribute property's
    /// Change handler.
    /// </summary>
    public virtual void SetAttributeFiltersForScope(FilterScope scope, AttributeFilterSet filters)
    {
      if (scope != FilterScope.Solution)
        return;
      myGlobalAttributeFilters.SetValue(filters);
    }

    public ISimpleSignal FilterSettingsChanged { get; }
  }
}
