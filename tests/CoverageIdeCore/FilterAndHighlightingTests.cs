/*
 * Tests filter settings per scope and the solution's include filters for the startup project, both
 * of which follow the solution as it opens, changes and closes. An exclude added while a solution
 * is open goes into the SolutionLocal scope, is saved with the solution's shared settings, and
 * comes back when the same solution is reopened. The last fact reads the highlighter registration
 * attributes on HighlighterIds by reflection and checks their ids, effect types, colours and
 * external names.
 */
using System.Linq;
using System.Reflection;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.Filtering.Model.Interface;
using JetBrains.dotCover.Ide.Core.Highlighting;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.ProjectModel;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Xunit;

namespace Tests.CoverageIdeCore
{
  public class FilterAndHighlightingTests
  {
    /// <summary>
    /// Every sample solution uses the same path, which lets a reopened solution find the settings
    /// saved by an earlier one.
    /// </summary>
    private static Solution Sample(params IProject[] projects) => new Solution(FileSystemPath.Parse("/s/A.sln"), projects);

    [Fact]
    public void AnExcludeAddedWithASolutionOpenIsKeptInTheSolutionsSettings()
    {
      using var shell = new CoverageShell();
      var scopes = shell.Get<IPerScopeFilterSettingsAccessor>();
      // With no solution open the SolutionLocal scope is not offered, and setting filters for it
      // throws ApplicationException.
      Assert.DoesNotContain(FilterScope.SolutionLocal, scopes.GetAvailableScopes());
      Assert.Throws<System.ApplicationException>(() => scopes.SetCoverageFiltersForScope(FilterScope.SolutionLocal, new CoverageFilterSet(new CoverageFilter[0], new CoverageFilter[0])));

      // A child lifetime lets the fact close the solution partway through while the shell keeps
      // running.
      var opened = new JetBrains.Lifetimes.LifetimeDefinition(shell.Lifetime);
      var solution = shell.OpenSolution(Sample(), opened.Lifetime);
      Assert.Contains(FilterScope.SolutionLocal, scopes.GetAvailableScopes());
      // The filter's four parts are shown by ToString joined with semicolons; the third is written
      // to the XML as ClassMask.
      shell.Threading.Dispatcher.Invoke("exclude", () => shell.Get<IFilterSettingsAccessor>().AddExcludeCoverageFilters(new[] {new CoverageFilter("App", "*", "App.Gen*", "*")}));

      Assert.True(scopes.TryGetCoverageFiltersForScope(FilterScope.SolutionLocal, out var local));
      Assert.Equal(new[] {"App;*;App.Gen*;*"}, local.ExcludeFilters.Select(f => f.ToString()));
      // The exclude lands only in SolutionLocal and not in the Solution scope.
      Assert.False(scopes.TryGetCoverageFiltersForScope(FilterScope.Solution, out _));
      Assert.Contains("ClassMask=\"App.Gen*\"", solution.GetComponent<ISharedSolutionSettingsProvider>().GetValue((JetBrains.dotCover.Ide.Core.FilterManagement.Model.FilterSettingsManagerSettings s) => s.CoverageFilterXml));
      CoverageFilterSet merged = null;
      // Filters are read on the dispatcher, and the merged set includes the solution-local
      // exclude.
      shell.Threading.Dispatcher.Invoke("read", () => merged = shell.Get<IFilterSettingsAccessor>().GetCoverageFilters());
      Assert.Equal(new[] {"App;*;App.Gen*;*"}, merged.ExcludeFilters.Select(f => f.ToString()));
      // Terminating the lifetime closes the solution, after which the SolutionLocal scope reports
      // no filters.
      shell.Threading.Dispatcher.Invoke("close", opened.Terminate);
      Assert.False(scopes.TryGetCoverageFiltersForScope(FilterScope.SolutionLocal, out _));

      shell.OpenSolution(Sample());
      // Reopening a solution at the same path restores exactly the one exclude.
      Assert.True(scopes.TryGetCoverageFiltersForScope(FilterScope.SolutionLocal, out var reopened));
      Assert.Single(reopened.ExcludeFilters);
    }

    [Fact]
    public void TheApplicationIncludesTheSolutionsAssembliesWhenOthersAreExcluded()
    {
      using var shell = new CoverageShell();
      var app = new Project("App", false, FileSystemPath.Parse("/o/App.dll"));
      var model = Sample(app, new Project("Lib", false, FileSystemPath.Parse("/o/Lib.Core.dll")));
      var filters = shell.OpenSolution(model).GetComponent<ICoverStartupProjectFiltersProvider>();
      string[] Includes() => filters.GetCoverageFilters().IncludeFilters.Select(f => f.ModuleMask).ToArray();

      // Module masks are the output file names without extension, for example "/o/Lib.Core.dll"
      // gives "Lib.Core".
      Assert.Equal(new[] {"App", "Lib.Core"}, Includes());
      model.AddProject(new Project("Tool", false, FileSystemPath.Parse("/o/Tool.exe")));
      model.RemoveProject(app);
      // The includes are recomputed on each call, so adding Tool.exe and removing App shows up
      // without reopening.
      Assert.Equal(new[] {"Lib.Core", "Tool"}, Includes());
      shell.Settings.SetValue((FilteringSettings s) => s.ExcludeNonSolutionAssemblies, false);
      // Once non-solution assemblies are no longer excluded, a single "*" include replaces the
      // per-assembly masks.
      Assert.Equal(new[] {"*"}, Includes());
    }

    [Fact]
    public void EachCoverageStateHasATextAndAMarkerHighlighterInBothThemes()
    {
      var highlighters = typeof(HighlighterIds).GetCustomAttributes<RegisterHighlighterAttribute>().ToList();
      var group = typeof(HighlighterIds).GetCustomAttribute<RegisterHighlighterGroupAttribute>();

      // Eight distinct highlighter ids, of which four use a text effect.
      Assert.Equal(8, highlighters.Select(h => h.Id).Distinct().Count());
      Assert.Equal(4, highlighters.Count(h => h.EffectType == EffectType.TEXT));
      Assert.Equal(("#FDB7BD", "#823838"), highlighters.Where(h => h.Id == HighlighterIds.CoveredByFailedTestsCode).Select(h => (h.BackgroundColor, h.DarkBackgroundColor)).Single());
      // Every highlighter must be in the dotCover group, have a dark-theme background and use the
      // shared id prefix.
      Assert.All(highlighters, h => Assert.True(h.GroupId == "dotCover" && h.DarkBackgroundColor != null && h.Id.StartsWith(HighlighterIds.GroupPrefix)));

      // The Rider names provider type is created by reflection and cast to the prefix-based
      // provider to check the external names.
      var names = (PrefixBasedSettingsNamesProvider) System.Activator.CreateInstance(group.RiderNamesProviderType);
      Assert.Equal("dotCover.MARKER-COVERED-BY-FAILED-TESTS", names.GetExternalName(HighlighterIds.CoveredByFailedTestsMarker));
      Assert.Equal("dotCover.HIGHLIGHTER-UNCOVERED", names.GetExternalName(HighlighterIds.UncoveredCode));
    }
  }
}
