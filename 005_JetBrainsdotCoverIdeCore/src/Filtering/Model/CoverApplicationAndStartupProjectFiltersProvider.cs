/*
 * Extends the cover-application filter provider for a solution. When the application-wide
 * ExcludeNonSolutionAssemblies setting is on, the default include module masks become the assembly
 * names of the solution's projects, taken from the assembly-names tracker. When it is off, the
 * inherited defaults are used.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.ProjectModel;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Interactive.Core.Filtering.Model.Interface;
using JetBrains.dotCover.ClientCore.Filtering.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Filtering.Model
{
  [SolutionComponent]
  public class CoverApplicationAndStartupProjectFiltersProvider :
    CoverApplicationFiltersProvider,
    ICoverStartupProjectFiltersProvider
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

    public CoverApplicationAndStartupProjectFiltersProvider(ISettingsStore settingsStore, IFilterSettingsAccessor filterSettingsAccessor,
                                                            ISystemModuleFiltersProvider systemModuleFiltersProvider,
                                                            ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
      :base(settingsStore, filterSettingsAccessor, systemModuleFiltersProvider)
    {
      mySettingsStore = settingsStore;
      mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;
    }

    /// <summary>
    /// The setting is read on every call through a transient application-wide binding, so a toggle
    /// applies at the next call without any subscription. For example, with the setting on and
    /// projects producing assemblies A and B, the masks are exactly A and B.
    /// </summary>
    protected override IEnumerable<string> GetDefaultIncludeModuleMasks()
    {
      var excludeNonSolutionAssemblies = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide)
                                                        .GetValue((FilteringSettings s) => s.ExcludeNonSolutionAssemblies);
      if (excludeNonSolutionAssemblies)
      {
        return mySolutionAssemblyNamesTracker.AssemblyNames;
      }

      return base.GetDefaultIncludeModuleMasks();
    }
  }
}
