/*
 * Checks how coverage and attribute filters are read from and written to a settings XML file, how
 * the default attribute filters behave when an entry is empty or a default is removed, how new
 * excludes are merged in, which filters a coverage run receives, and the four-part filter text.
 * Most tests write a settings file by hand, open a shell over it, and then open a second shell
 * over the same store to see what was kept.
 */
using System.IO;
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Filtering.Model;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;
using Xunit;

namespace Tests.CoverageInteractiveCore
{
  public class FilterTests
  {
    /// <summary>
    /// Common prefix of the settings entry keys; the suffix, such as CoverageFilterXml, names the
    /// entry.
    /// </summary>
    private const string Key = "JetBrains.dotCover.Interactive.Core.FilterManagement.Model.GlobalFilterSettingsManagerSettings.";

    /// <summary>
    /// The text is module;version;class;function, with " (disabled)" appended for a disabled
    /// filter; parts that aren't given show as "*".
    /// </summary>
    private static string ToText(CoverageFilter filter) => filter.ToString();

    [Fact]
    public void TheGlobalFiltersAreReadFromAndWrittenToTheSettingsXml()
    {
      var file = FileSystemPath.Parse(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml"));
      var filtersXml = "<data><IncludeFilters><Filter ModuleMask=\"App\" /></IncludeFilters><ExcludeFilters>" +
                       "<Filter ModuleMask=\"App\" ClassMask=\"App.Gen*\" IsEnabled=\"False\" /></ExcludeFilters></data>";
      // The filters XML is escaped because it is stored as the entry's attribute value.
      File.WriteAllText(file.FullPath, $"<Settings><Entry Key=\"{Key}CoverageFilterXml\" Value=\"{System.Security.SecurityElement.Escape(filtersXml)}\" /></Settings>");

      using (var shell = new CoverageShell(new SettingsStore(file)))
      {
        var accessor = shell.Get<IPerScopeFilterSettingsAccessor>();
        Assert.True(accessor.TryGetCoverageFiltersForScope(FilterScope.Solution, out var filters));
        // Masks missing from the XML read as "*", and a filter without IsEnabled reads as enabled.
        Assert.Equal(new[] {"App;*;*;*"}, filters.IncludeFilters.Select(ToText));
        Assert.Equal(new[] {"App;*;App.Gen*;* (disabled)"}, filters.ExcludeFilters.Select(ToText));
        // Only the solution scope has filters here; asking for the global scope returns false.
        Assert.False(accessor.TryGetCoverageFiltersForScope(FilterScope.Global, out _));
        // No attribute filters are stored, yet the three defaults come back in this order.
        Assert.True(accessor.TryGetAttributeFiltersForScope(FilterScope.Solution, out var attributes));
        Assert.Equal(new[] {"System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", "System.CodeDom.Compiler.GeneratedCodeAttribute",
          "System.Runtime.CompilerServices.CompilerGeneratedAttribute"}, attributes.ExcludeFilters.Select(f => f.ClassMask));

        // Drops the first default, ExcludeFromCodeCoverageAttribute, leaving two.
        accessor.SetAttributeFiltersForScope(FilterScope.Solution, new AttributeFilterSet(attributes.ExcludeFilters.Skip(1)));
        // Replaces the excludes with one filter; its class and function masks are written as "*"
        // and it is saved as enabled.
        accessor.SetCoverageFiltersForScope(FilterScope.Solution, new CoverageFilterSet(filters.IncludeFilters, new[] {new CoverageFilter("Tests", "1.*")}));
      }

      // Finds the rewritten CoverageFilterXml entry among the file's entries.
      var saved = System.Xml.Linq.XDocument.Load(file.FullPath).Root.Elements().Single(e => (string) e.Attribute("Key") == Key + "CoverageFilterXml");
      Assert.Contains("<ExcludeFilters><Filter ModuleMask=\"Tests\" ModuleVersionMask=\"1.*\" ClassMask=\"*\" FunctionMask=\"*\" IsEnabled=\"True\" /></ExcludeFilters>", (string) saved.Attribute("Value"));
      using (var restarted = new CoverageShell(new SettingsStore(file)))
      {
        var accessor = restarted.Get<IPerScopeFilterSettingsAccessor>();
        Assert.True(accessor.TryGetCoverageFiltersForScope(FilterScope.Solution, out var filters));
        Assert.Equal(new[] {"Tests;1.*;*;*"}, filters.ExcludeFilters.Select(ToText));
        accessor.TryGetAttributeFiltersForScope(FilterScope.Solution, out var attributes);
        // The removed default stays removed after a restart: two of the three remain.
        Assert.Equal(2, attributes.ExcludeFilters.Count);
      }
    }

    [Fact]
    public void AnEntryStoredWithoutAValueReadsAsItsDefault()
    {
      var file = FileSystemPath.Parse(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml"));
      // An entry with a key but no Value attribute.
      File.WriteAllText(file.FullPath, $"<Settings><Entry Key=\"{Key}AppliedDefaultAttributeFilterString\" /></Settings>");

      using var shell = new CoverageShell(new SettingsStore(file));
      // The default attribute filters still apply to such an entry.
      Assert.Contains("System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", shell.Get<IFilterSettingsAccessor>().GetAttributeFilters().ExcludeFilters.Select(f => f.ClassMask));
    }

    [Fact]
    public void ADefaultAttributeFilterAlreadyStoredStaysAwayOnceRemoved()
    {
      var file = FileSystemPath.Parse(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml"));
      // The stored XML already holds one default, ExcludeFromCodeCoverageAttribute, written out
      // explicitly.
      var filtersXml = "<data><ExcludeFilters><Filter ClassMask=\"System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute\" IsEnabled=\"True\" /></ExcludeFilters></data>";
      File.WriteAllText(file.FullPath, $"<Settings><Entry Key=\"{Key}AttributeFilterXml\" Value=\"{System.Security.SecurityElement.Escape(filtersXml)}\" /></Settings>");

      using var shell = new CoverageShell(new SettingsStore(file));
      var accessor = shell.Get<IPerScopeFilterSettingsAccessor>();
      accessor.TryGetAttributeFiltersForScope(FilterScope.Solution, out var attributes);
      // Removing that first item must not let the defaults put it back on the next read.
      accessor.SetAttributeFiltersForScope(FilterScope.Solution, new AttributeFilterSet(attributes.ExcludeFilters.Skip(1)));
      accessor.TryGetAttributeFiltersForScope(FilterScope.Solution, out attributes);
      Assert.Equal(new[] {"System.CodeDom.Compiler.GeneratedCodeAttribute", "System.Runtime.CompilerServices.CompilerGeneratedAttribute"},
        attributes.ExcludeFilters.Select(f => f.ClassMask));
    }

    [Fact]
    public void ExcludesAreAddedOnceAndADisabledDuplicateIsReplacedInPlace()
    {
      var settings = new SettingsStore();
      using (var shell = new CoverageShell(settings))
      {
        // Starts with a disabled App.Old exclude and an enabled App.Kept exclude.
        shell.Get<IPerScopeFilterSettingsAccessor>().SetCoverageFiltersForScope(FilterScope.Solution, new CoverageFilterSet(new CoverageFilter[0],
          new[] {new CoverageFilter("App", "*", "App.Old", "*", false), new CoverageFilter("App", "*", "App.Kept")}));
        var changes = 0;
        var accessor = shell.Get<IFilterSettingsAccessor>();
        accessor.FilterSettingsChanged.Advise(shell.Lifetime, () => changes++);

        // Adds three excludes in one call: one that differs from the stored App.Kept only by
        // version, an enabled copy of App.Old, and a new Lib filter.
        accessor.AddExcludeCoverageFilters(new[] {new CoverageFilter("App", "2.0", "App.Kept"), new CoverageFilter("App", "*", "App.Old"), new CoverageFilter("Lib")});

        // Result: App.Old replaces its disabled copy at the same index and is now enabled, the
        // App.Kept filter with version 2.0 is not added next to the stored one with version *, and
        // Lib is appended at the end.
        Assert.Equal(new[] {"App;*;App.Old;*", "App;*;App.Kept;*", "Lib;*;*;*"}, accessor.GetCoverageFilters().ExcludeFilters.Select(ToText));
        // The whole batch raises a single change notification.
        Assert.Equal(1, changes);
      }
      // A new shell over the same in-memory store reads the three merged excludes back.
      using (var restarted = new CoverageShell(settings))
        Assert.Equal(3, restarted.Get<IFilterSettingsAccessor>().GetCoverageFilters().ExcludeFilters.Count);
    }

    [Fact]
    public void ARunIncludesEverythingWhenNoIncludeIsEnabledAndExcludesSystemModulesWhenAsked()
    {
      using var shell = new CoverageShell();
      shell.Get<IPerScopeFilterSettingsAccessor>().SetCoverageFiltersForScope(FilterScope.Solution,
        new CoverageFilterSet(new[] {new CoverageFilter("App", "*", "*", "*", false)}, new[] {new CoverageFilter("Tests")}));
      var provider = shell.Get<CoverApplicationFiltersProvider>();

      var filters = provider.GetCoverageFilters();
      // With no enabled include, a catch-all include is appended after the disabled one.
      Assert.Equal(new[] {"App;*;*;* (disabled)", "*;*;*;*"}, filters.IncludeFilters.Select(ToText));
      // By default, system modules are excluded along with the user's excludes.
      Assert.Contains("System.*;*;*;*", filters.ExcludeFilters.Select(ToText));
      shell.Settings.SetValue((FilteringSettings s) => s.ExcludeSystemAssemblies, false);
      // With ExcludeSystemAssemblies turned off, only the user's exclude remains.
      Assert.Equal(new[] {"Tests;*;*;*"}, provider.GetCoverageFilters().ExcludeFilters.Select(ToText));
      Assert.Contains("System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", provider.GetAttributeFilters().ExcludeFilters.Select(f => f.ClassMask));
    }

    [Fact]
    public void AFilterTextHasFourParts()
    {
      // The four parts are module, version, class and function; a parsed filter is enabled.
      Assert.True(CoverageFilterSettingsStringParser.TryParse("App;1.*;App.Worker;Run", out var filter));
      Assert.Equal("App;1.*;App.Worker;Run", filter.ToSettingsString());
      Assert.True(filter.IsEnabled);
      // Three parts fail to parse, and the output filter is null.
      Assert.False(CoverageFilterSettingsStringParser.TryParse("App;App.Worker;Run", out filter));
      Assert.Null(filter);
      Assert.False(CoverageFilterSettingsStringParser.TryParse("", out _));
    }
  }
}
