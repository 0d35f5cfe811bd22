/*
 * Provides coverage filters for the application-wide configuration. It reuses the settings-driven
 * logic of the base class and changes only the extra module masks to exclude. When the
 * application-wide ExcludeSystemAssemblies setting is on, the masks from the system module filters
 * provider are appended to the base list. Otherwise the base list is returned unchanged.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.ClientCore.Filtering.Model.Interface;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Model
{
  [ShellComponent]
  public class CoverApplicationFiltersProvider : SettingsBasedFiltersProviderBase, ICoverApplicationFiltersProvider
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly ISystemModuleFiltersProvider mySystemModuleFiltersProvider;

    public CoverApplicationFiltersProvider(
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IFilterSettingsAccessor filterSettingsAccessor,
      [NotNull] ISystemModuleFiltersProvider systemModuleFiltersProvider)
      : base(filterSettingsAccessor)
    {
      mySettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
      mySystemModuleFiltersProvider = systemModuleFiltersProvider ?? throw new ArgumentNullException(nameof(systemModuleFiltersProvider));
    }

    protected override IEnumerable<string> GetAdditionalExcludeModuleMasks()
    {
      // Reads the setting through a transient binding on each call, so a change in the setting
      // applies the next time filters are requested.
      if (!mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((FilteringSettings s) => s.ExcludeSystemAssemblies))
        return base.GetAdditionalExcludeModuleMasks();

      // Copies the base masks into a new list before appending, so the sequence returned by the
      // base is never modified.
      var list = new List<string>(base.GetAdditionalExcludeModuleMasks());
      list.AddRange(mySystemModuleFiltersProvider.GetExcludeModuleMasks());

      return list;
    }
  }
}
