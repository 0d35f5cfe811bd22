/*
 * Defines the Filtering options page, a child of the dotCover options page, which edits four
 * string-list settings and one boolean in FilteringSettings. The constructor builds each list with
 * checkbox rows and gives it an add/edit callback; the two coverage-filter lists also get a
 * presenter that turns the stored string into an icon plus coloured text. Each callback opens a
 * dialog through the stored dialog host and seeds the dialog model from the selected item's value.
 * On confirmation, the callback passes the resulting string to ApplyNewValue with the selected
 * item. The lists are grouped under a runtime-filters header and a results-filters header.
 */
using System.Collections.Generic;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Resources;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.ReSharper.Psi.Resources;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.dotCover.Shared.Resources;

namespace JetBrains.dotCover.RiderPlugin.Backend.FilterManagement.Options
{
  [OptionsPage(PageId, "Filtering", typeof(DotCoverProductThemedIcons.DotCover), ParentId = "RiderDotCoverPageId")]
  public class RiderDotCoverFilteringOptionsPage : BeSimpleOptionsPage
  {
    public const string PageId = "RiderDotCoverFilteringPageId";
    private readonly IDialogHost myDialogHost;

    /// <summary>
    /// The base class receives the context that
    /// GetOptionsSettingsSmartContextForSolutionIfAvailable picks from the given context, its
    /// settings store, its unchanged snapshot and the optional solution.
    /// </summary>
    public RiderDotCoverFilteringOptionsPage(
      Lifetime lifetime,
      OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext,
      IDialogHost dialogHost,
      IIconHost iconHost,
      HelpSystem helpSystem,
      ISolution solution = null)
      : base(lifetime,
        optionsPageContext,
        GetOptionsSettingsSmartContextForSolutionIfAvailable(optionsSettingsSmartContext,
          optionsSettingsSmartContext.StoreOptionsTransactionContext.SettingsStore, lifetime, solution,
          optionsSettingsSmartContext.StoreUnchangedSnapshotContext))
    {
      myDialogHost = dialogHost;

      // The layer notification is added only when a solution is present. Its last argument is true
      // when the page is not running in Rider.
      if (solution != null)
        AddSolutionLayerIsDefaultNotification(this, lifetime, iconHost, helpSystem, !optionsPageContext.IsRider);

      // The include and exclude lists differ only in their texts and in their callbacks, and the
      // callback decides the dialog's heading.
      var includeCoverageFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.IncludeCoverageFiltersExpression, "Analyze code only in", "Add assembly/class/method name",
        "By default, dotCover analyzes all solution assemblies", iconHost,
        AddOrEditIncludeCoverageFilterValue, PresentCoverageFilterValue);

      var excludeCoverageFilters = GetStringListWithCheckBoxes<FilteringSettings>(FilteringSettings.ExcludeCoverageFiltersExpression, "Do not analyze code in", 
        "Add assembly/class/method name", string.Empty, 
        iconHost,
        AddOrEditExcludeCoverageFilterValue, PresentCoverageFilterValue);

      // The attribute and file-mask lists have no presenter. Their callbacks open the single
      // text-box dialog instead of the three-field one.
      var excludeAttributeFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.ExcludeAttributeFiltersExpression, "Do not analyze code marked with attributes", "Add attribute class name", 
        string.Empty, iconHost,
        AddOrEditAttributeFilterValue);

      var excludeFileMasks = GetStringListWithCheckBoxes<FilteringSettings>(FilteringSettings.FileMasksExpression, "Exclude file masks (?, *, ** wildcards are supported)", "Add file mask",
        string.Empty, iconHost,
        AddOrEditFileMaskValue);

      AddHeader("Runtime coverage filters");
      using (Indent())
      {
        AddCommentText(
          "dotCover applies these filters during a coverage session. Use these filters to exclude unnecessary assemblies/classes/methods from analysis and speed up the session.");

        // The two coverage lists share one horizontal grid, each filling half of it, with mirrored
        // margins on their facing sides.
        AddControl(BeControls.GetGrid(GridOrientation.horizontal,
          (includeCoverageFilters.WithMargin(BeMargins.Create(0, 8, 6, 0)), BeSizingType.fill),
          (excludeCoverageFilters.WithMargin(BeMargins.Create(6, 8, 0, 0)), BeSizingType.fill)));

        AddControl(BeControls.GetGrid(GridOrientation.vertical,
          (excludeAttributeFilters.WithMargin(BeMargins.Create(0, 8, 0, 20)), BeSizingType.fill)));
      }

      AddHeader("Coverage results filters");
      using (Indent())
      {
        AddCommentText(
          "dotCover applies these filters to coverage results. Use these filters to exclude unnecessary (e.g., auto-generated) files from the results and reduce \"noise\" in the coverage tree.");

        AddControl(BeControls.GetGrid(GridOrientation.vertical,
          (excludeFileMasks.WithMargin(BeMargins.Create(0, 8, 0, 0)), BeSizingType.fill)));

        AddBoolOption<FilteringSettings>(_ => _.HideAutoProperties,
          "Exclude auto-properties from coverage results");
      }
    }

    /// <summary>
    /// Splits the stored string on ';' and describes the most specific part that is not "*": field
    /// 3 is shown as the method, field 2 as the class and field 0 as the assembly, while field 1 is
    /// ignored. For example, "Lib;*;Foo;*" gives the class icon and "Class Foo from assembly Lib",
    /// and "*;*;*;Bar" gives the method icon and just "Method Bar".
    /// </summary>
    private static (IconId, RichTextModel) PresentCoverageFilterValue(string value)
    {
      var parts = value.Split(';');

      // Any other field count, including a string with no ';', is shown as plain text with no
      // icon.
      if (parts.Length != 4)
        return (null, new RichText(value).ToModelRichText());

      if (parts[3] == "*" && parts[2] == "*" && parts[0] == "*")
        return (ProjectModelThemedIcons.Assembly.Id, new RichText("Everything").ToModelRichText());

      // Reached only when the assembly is not "*", so "Lib;*;*;*" reads "Assembly Lib".
      if (parts[3] == "*" && parts[2] == "*")
        return (ProjectModelThemedIcons.Assembly.Id,
          GetColoredRichTextModel(new (string, ColorId?)[] {("Assembly ", ColorId.KeyWord), (parts[0], null)}));

      (string, ColorId?)[] assemblyFragments = parts[0] == "*"
        ? EmptyArray<(string, ColorId?)>.Instance
        : new (string, ColorId?)[] {(" from assembly ", ColorId.KeyWord), (parts[0], null)};

      // Here the class is not "*". The assembly suffix is omitted when the assembly is "*", so
      // "*;*;Foo;*" reads just "Class Foo".
      if (parts[3] == "*")
        return (PsiSymbolsThemedIcons.Class.Id,
          GetColoredRichTextModel(new (string, ColorId?)[] {("Class ", ColorId.KeyWord), (parts[2], null)}
            .Concat(assemblyFragments)));

      (string, ColorId?)[] classFragments = parts[2] == "*"
        ? EmptyArray<(string, ColorId?)>.Instance
        : new (string, ColorId?)[] {(" from class ", ColorId.KeyWord), (parts[2], null)};
      // The method is specific here. The class and assembly suffixes each appear only when their
      // mask is not "*", in method, class, assembly order.
      return (PsiSymbolsThemedIcons.Method.Id,
        GetColoredRichTextModel(new (string, ColorId?)[] {("Method ", ColorId.KeyWord), (parts[3], null)}
          .Concat(classFragments).Concat(assemblyFragments)));
    }

    private void AddOrEditIncludeCoverageFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem)
    {
      AddOrEditCoverageFilterValue(items, selectedItem, true);
    }

    private void AddOrEditExcludeCoverageFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem)
    {
      AddOrEditCoverageFilterValue(items, selectedItem, false);
    }


    /// <summary>
    /// Runs the three-field dialog for both coverage lists. When selectedItem is null the title
    /// says "Add"; otherwise it says "Edit" and the item's value is offered for parsing into the
    /// fields.
    /// </summary>
    private void AddOrEditCoverageFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem, bool isIncludeFilter)
    {
      myDialogHost.Show(lt => GetEditDialog(lt,
        (lifetime, value) =>
        {
          var data = new EditCoverageFilterDialogData(lifetime);

          // If parsing fails, the fields keep their "*" defaults.
          if (CoverageFilterSettingsStringParser.TryParse(value, out var filter))
          {
            data.AssemblyName.Value = filter.ModuleMask;
            data.ClassName.Value = filter.ClassMask;
            data.MethodName.Value = filter.FunctionMask;
          }

          return data;
        },
        (lifetime, data) => EditFilterDialogs.GetCoverageFilterDialogContent(lifetime, isIncludeFilter, data),
        data =>
        {
          // The second CoverageFilter argument is fixed to "*" because the dialog has no field for
          // it. The filter is turned back into a settings string before being handed to
          // ApplyNewValue along with the selected item.
          string resultFilter =
            CoverageFilterSettingsStringParser.ToSettingsString(new CoverageFilter(data.AssemblyName.Value, "*",
              data.ClassName.Value, data.MethodName.Value, true));
          ApplyNewValue(items, selectedItem, resultFilter);
        }, (selectedItem == null ? "Add" : "Edit") + " coverage filter", selectedItem?.Value));
    }

    private void AddOrEditAttributeFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem)
    {
      AddOrEditSimpleStringValue(items, selectedItem, "attribute filter",
        "Do not analyze code marked with attribute:", "Attribute class name mask can't be empty");
    }

    private void AddOrEditFileMaskValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem)
    {
      AddOrEditSimpleStringValue(items, selectedItem, "file mask",
        "Exclude file mask:", "Value can't be empty");
    }


    /// <summary>
    /// Shared by the attribute and file-mask lists. The dialog edits one string property, which
    /// starts as the selected value, or as "*" when there is no value or it is empty. The confirmed
    /// text is passed back unchanged.
    /// </summary>
    private void AddOrEditSimpleStringValue(IList<CheckedItemPresenter> items,
      CheckedItemPresenter selectedItem, string dialogTitleSuffix, string valueDescription, string emptyValueError)
    {
      myDialogHost.Show(lt => GetEditDialog(lt,
        (lifetime, value) => (IProperty<string>) new Property<string>(lifetime, "StringDialog.Data",
          StringUtil.IsNullOrEmpty(value) ? "*" : value),
        (lifetime, data) => EditFilterDialogs.GetSimpleStringDialogContent(lifetime, data, valueDescription,
          emptyValueError),
        data => ApplyNewValue(items, selectedItem, data.Value),
        (selectedItem == null ? "Add" : "Edit") + " " + dialogTitleSuffix, selectedItem?.Value));
    }
  }
}
