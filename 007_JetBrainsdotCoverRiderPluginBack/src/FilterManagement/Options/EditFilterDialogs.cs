/*
 * Builds the dialog body controls and the model behind the filter add and edit dialogs.
 * EditCoverageFilterDialogData holds three string properties, each starting at "*".
 * GetCoverageFilterDialogContent binds those properties to three labelled text boxes under a
 * heading. GetSimpleStringDialogContent binds one caller-supplied property to a single described
 * text box. Both attach the same non-empty rule through WithNotEmptyValue, so an empty mask shows
 * a validation error.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Validation;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.FilterManagement.Options
{
  internal static class EditFilterDialogs
  {
    /// <summary>
    /// Only the heading text depends on isIncludeFilter. The three labelled columns fill equal
    /// shares of the row, and edits in the boxes flow straight into the properties of data.
    /// </summary>
    public static BeControl GetCoverageFilterDialogContent(
      Lifetime lifetime,
      bool isIncludeFilter,
      EditCoverageFilterDialogData data)
    {
      var assemblyTextBox = data.AssemblyName.GetBeTextBox(lifetime).WithNotEmptyValue(lifetime, "Assembly name mask can't be empty");
      // The class and method boxes validate when focus leaves them, while the assembly box keeps
      // the text box's default validation style.
      var classTextBox = data.ClassName.GetBeTextBox(lifetime, validationStyle: ValidationStyle.onFocusLost).WithNotEmptyValue(lifetime, "Class name mask can't be empty");
      var methodTextBox = data.MethodName.GetBeTextBox(lifetime, validationStyle: ValidationStyle.onFocusLost).WithNotEmptyValue(lifetime, "Method name mask can't be empty");
      return BeControls.GetAutoGrid(
        GridOrientation.vertical,
        BeCreationExtensions.GetBeLabel(isIncludeFilter ? "Analyze code in" : "Do not analyze code in"),
        BeControls.GetGrid(GridOrientation.horizontal,
          (BeLayouterExtensions.InAutoGrid(BeCreationExtensions.GetBeLabel("assembly:"), GridOrientation.vertical).AddElement(assemblyTextBox), BeSizingType.fill),
          (BeLayouterExtensions.InAutoGrid(BeCreationExtensions.GetBeLabel("class:"), GridOrientation.vertical).AddElement(classTextBox), BeSizingType.fill),
          (BeLayouterExtensions.InAutoGrid(BeCreationExtensions.GetBeLabel("method:"), GridOrientation.vertical).AddElement(methodTextBox), BeSizingType.fill))
      );
    }

    public static BeControl GetSimpleStringDialogContent(
      Lifetime lifetime,
      IProperty<string> data,
      string valueDescription,
      string emptyValueError)
    {
      return WithNotEmptyValue(data.GetBeTextBox(lifetime, validationStyle: ValidationStyle.onFocusLost), lifetime, emptyValueError)
        .WithDescription(valueDescription, lifetime, GridOrientation.vertical)
        .InAutoGrid(GridOrientation.vertical);
    }

    /// <summary>
    /// Treats both null and "" as invalid and reports the error in the validation-error state. The
    /// rule lives only as long as lifetime.
    /// </summary>
    internal static BeTextBox WithNotEmptyValue(this BeTextBox textBox, Lifetime lifetime, string error)
      => textBox.WithValidationRule<BeTextBox, string>(lifetime, v => !StringUtil.IsNullOrEmpty(v), error, ValidationStates.validationError);
  }

  internal class EditCoverageFilterDialogData
  {
    public IProperty<string> AssemblyName { get; }
    public IProperty<string> ClassName { get; }
    public IProperty<string> MethodName { get; }

    /// <summary>
    /// Every mask starts as "*", and a new filter shows that value until a successfully parsed
    /// value overwrites it.
    /// </summary>
    public EditCoverageFilterDialogData(Lifetime lifetime)
    {
      AssemblyName = new Property<string>(lifetime, "CoverageFilterEditDialogData.AssemblyName", "*");
      ClassName = new Property<string>(lifetime, "CoverageFilterEditDialogData.ClassName", "*");
      MethodName = new Property<string>(lifetime, "CoverageFilterEditDialogData.MethodName", "*");
    }
  }
}
