/*
 * Checks coverage filters in the plugin. RiderFilterSettingsAccessor reads include and exclude
 * filters from the settings, keeping only enabled entries that parse, and writes an exclude either
 * to the settings or to the open solution. A second test restarts the shell and reads a solution's
 * exclude back from disk. A third drives the filtering options page through its lists and edit
 * dialogs. Filters are compared by their text of four semicolon-separated parts with * for an
 * unset part, as CoverageFilter("Gen") prints Gen;*;*;*.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.FilterManagement;
using JetBrains.dotCover.RiderPlugin.Backend.FilterManagement.Options;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using Xunit;

namespace Tests.CoverageIdePlugin
{
  public class FilterTests
  {
    /// <summary>
    /// Turns filters into their text so lists compare as plain strings.
    /// </summary>
    private static string[] Texts(IEnumerable<CoverageFilter> filters) => filters.Select(f => f.ToString()).ToArray();

    /// <summary>
    /// Reads filters from the settings, counts change events, and sends an exclude first with no
    /// solution open, then with one open.
    /// </summary>
    [Fact]
    public void TheFiltersAreTheEnabledEntriesOfTheSettingsAndAnExcludeGoesToTheOpenSolution()
    {
      using var shell = PluginShell.Create();
      var accessor = shell.Get<IFilterSettingsAccessor>();
      Assert.IsType<RiderFilterSettingsAccessor>(accessor);
      var changes = 0;
      // Counts every change notification raised while settings are written below.
      accessor.FilterSettingsChanged.Advise(shell.Lifetime, () => changes++);

      // Before any setting is written, the attribute excludes already hold three attribute names
      // in this order.
      Assert.Equal(new[] {"System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", "System.CodeDom.Compiler.GeneratedCodeAttribute",
        "System.Runtime.CompilerServices.CompilerGeneratedAttribute"}, accessor.GetAttributeFilters().ExcludeFilters.Select(f => f.ClassMask));
      // Of three include entries, only the enabled one in filter form survives: Old is disabled
      // and "not a filter" does not parse, yet each of the three writes raises a change.
      shell.Settings.SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "App;*;*;*", true);
      shell.Settings.SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "Old;*;*;*", false);
      shell.Settings.SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "not a filter", true);
      Assert.Equal(new[] {"App;*;*;*"}, Texts(accessor.GetCoverageFilters().IncludeFilters));
      Assert.Equal(3, changes);

      // With no solution open, the exclude is stored in the settings under its text as an enabled
      // entry.
      accessor.AddExcludeCoverageFilters(new[] {new CoverageFilter("Gen")});
      Assert.True(shell.Settings.GetIndexedValue(FilteringSettings.ExcludeCoverageFiltersExpression, "Gen;*;*;*"));

      var opened = new LifetimeDefinition(shell.Lifetime);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]), opened.Lifetime);
      // With a solution open, the exclude is listed after the one from the settings but not
      // written to them, and closing the solution drops it from the list.
      accessor.AddExcludeCoverageFilters(new[] {new CoverageFilter("Tests", "*", "*", "Setup")});
      Assert.Equal(new[] {"Gen;*;*;*", "Tests;*;*;Setup"}, Texts(accessor.GetCoverageFilters().ExcludeFilters));
      Assert.False(shell.Settings.GetIndexedValue(FilteringSettings.ExcludeCoverageFiltersExpression, "Tests;*;*;Setup"));
      shell.Threading.Dispatcher.Invoke("close", opened.Terminate);
      Assert.Equal(new[] {"Gen;*;*;*"}, Texts(accessor.GetCoverageFilters().ExcludeFilters));
    }

    [Fact]
    public void AnExcludeOfAnOpenSolutionIsReadBackFromTheSolutionsSettingsFileAfterARestart()
    {
      // A new temporary directory per run, so nothing from an earlier run sits beside Shop.sln.
      var solutionFile = FileSystemPath.Parse(System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory().FullName, "Shop.sln"));
      // Disposing the first shell ends it before a second one opens the same solution path.
      using (var shell = PluginShell.Create())
      {
        shell.OpenSolution(new Solution(solutionFile, new IProject[0]));
        shell.Get<IFilterSettingsAccessor>().AddExcludeCoverageFilters(new[] {new CoverageFilter("Shop.Tests")});
      }
      using var restarted = PluginShell.Create();
      restarted.OpenSolution(new Solution(solutionFile, new IProject[0]));
      Assert.Equal(new[] {"Shop.Tests;*;*;*"}, Texts(restarted.Get<IFilterSettingsAccessor>().GetCoverageFilters().ExcludeFilters));
    }

    /// <summary>
    /// Flattens a control tree depth first, each control followed by its children when it is a
    /// BeGrid; other kinds of container are not entered.
    /// </summary>
    private static IEnumerable<BeControl> All(IEnumerable<BeControl> controls) =>
      controls.SelectMany(control => new[] {control}.Concat(control is BeGrid grid ? All(grid.Children) : Enumerable.Empty<BeControl>()));

    [Fact]
    public void TheOptionsPageShowsTheFilterListsAndWritesAnEditedFilterBack()
    {
      using var shell = PluginShell.Create();
      // Seeds one enabled include filter, so the first list has a single item to edit.
      shell.Settings.SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "A;*;C;M", true);
      var dialogs = new DialogHost {AnswerOk = true};
      var page = new RiderDotCoverFilteringOptionsPage(shell.Lifetime, new OptionsPageContext(), new OptionsSettingsSmartContext(shell.Settings, ContextRange.ApplicationWide),
        dialogs, shell.Get<IIconHost>(), new HelpSystem());
      var lists = All(page.Controls).OfType<BeStringListWithCheckBoxes>().ToList();
      Assert.Equal(new[] {"Analyze code only in", "Do not analyze code in", "Do not analyze code marked with attributes", "Exclude file masks (?, *, ** wildcards are supported)"},
        lists.Select(l => l.Title));

      var includes = lists[0];
      string Shown(string value) => includes.Presenter(value).Item2.Text;
      // The shown text names only the set parts, says Everything when all parts are *, and shows
      // text that isn't in filter form as it is.
      Assert.Equal(new[] {"Method M from class C from assembly A", "Everything", "Assembly A", "Class C", "Method M from class C", "odd"},
        new[] {"A;*;C;M", "*;*;*;*", "A;*;*;*", "*;*;C;*", "*;*;C;M", "odd"}.Select(Shown));

      // The edit dialog's three text boxes hold A, C and M; emptying the method box shows an
      // error, and entering a name removes it.
      dialogs.Fill = dialog =>
      {
        var boxes = All(new[] {dialog.Content}).OfType<BeTextBox>().ToList();
        Assert.Equal(new[] {"A", "C", "M"}, boxes.Select(box => box.Text.Value));
        boxes[2].Text.Value = "";
        Assert.Equal("Method name mask can't be empty", boxes[2].Error);
        boxes[2].Text.Value = "Run";
        Assert.Null(boxes[2].Error);
      };
      // Accepting the edit replaces the old entry both in the list and in the settings.
      includes.AddOrEdit(includes.Items.Single());

      Assert.Equal(new[] {"A;*;C;Run"}, includes.Items.Select(item => item.Value));
      Assert.True(shell.Settings.GetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "A;*;C;Run"));
      Assert.False(shell.Settings.GetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "A;*;C;M"));

      // Adding to the attribute list opens a dialog with one box holding *, and accepting it
      // stores * as an attribute exclude.
      dialogs.Fill = dialog => Assert.Equal("*", All(new[] {dialog.Content}).OfType<BeTextBox>().Single().Text.Value);
      lists[2].AddOrEdit(null);
      Assert.True(shell.Settings.GetIndexedValue(FilteringSettings.ExcludeAttributeFiltersExpression, "*"));
      // Both dialogs were shown, in order, with these titles.
      Assert.Equal(new[] {"Edit coverage filter", "Add attribute filter"}, dialogs.Shown.Select(d => d.Title));
    }
  }
}
