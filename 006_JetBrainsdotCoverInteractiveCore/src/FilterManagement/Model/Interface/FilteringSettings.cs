/*
 * Declares the settings key for coverage filtering under the environment settings root. It holds
 * three boolean switches with defaults: exclude system assemblies, exclude non-solution assemblies
 * and hide auto properties. It also holds four indexed entries mapping strings to booleans, for
 * file masks, include and exclude coverage filters, and exclude attribute filters. The static
 * expression fields point at those indexed entries. Callers can pass them to settings store APIs
 * to name an entry by a lambda instead of repeating the member access, and because they are
 * expression trees, the member can be read from them.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.FuncExtensions;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  [SettingsKey(typeof (EnvironmentSettings), "Coverage filtering settings")]
  public class FilteringSettings
  {
    /// <summary>
    /// Selects the include coverage filters entry; the other expression fields below follow the
    /// same pattern for their entries.
    /// </summary>
    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>> IncludeCoverageFiltersExpression =
      key => key.IncludeCoverageFilters;

    [SettingsEntry(true, "Exclude system assemblies")]
    public readonly bool ExcludeSystemAssemblies;

    [SettingsEntry(true, "Exclude non-solution assemblies")]
    public readonly bool ExcludeNonSolutionAssemblies;

    [SettingsEntry(false, "If enabled, auto properties will not be taken into account in coverage results")]
    public readonly bool HideAutoProperties;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>> ExcludeCoverageFiltersExpression =
      key => key.ExcludeCoverageFilters;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>> ExcludeAttributeFiltersExpression =
      key => key.ExcludeAttributeFilters;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>> FileMasksExpression =
      key => key.FileMasksToExclude;

    /// <summary>
    /// Each indexed entry is keyed by a string and stores a boolean per key.
    /// </summary>
    [SettingsIndexedEntry("Files and directories masks to exclude from coverage results")]
    public IIndexedEntry<string, bool> FileMasksToExclude;

    [SettingsIndexedEntry("Include coverage filters")]
    public IIndexedEntry<string, bool> IncludeCoverageFilters;

    [SettingsIndexedEntry("Exclude coverage filters")]
    public IIndexedEntry<string, bool> ExcludeCoverageFilters;

    [SettingsIndexedEntry("Exclude attribute filters")]
    public IIndexedEntry<string, bool> ExcludeAttributeFilters;
  }
}
