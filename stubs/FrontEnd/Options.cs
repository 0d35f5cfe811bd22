// Stand-in for the IDE host's options pages shared with the front end: a simple page of headers, texts and controls, string lists with check boxes bound to indexed settings, edit dialogs, text boxes with validation, colored rich text and themed icons (JetBrains.IDE.UI.Options, .Extensions, JetBrains.Application.UI.Options)
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.DataFlow;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.Rider.Model
{
  public enum ColorId
  {
    KeyWord
  }

  public class RichTextModel
  {
    public RichTextModel(IEnumerable<(string Text, ColorId? Color)> parts) => Parts = parts.ToList();
    public IList<(string Text, ColorId? Color)> Parts { get; }
    public string Text => string.Concat(Parts.Select(part => part.Text));
  }

  public static class RichTextModelEx
  {
    public static RichTextModel ToModelRichText(this RichText text) => new RichTextModel(new[] {(text.Text, (ColorId?) null)});
  }
}

namespace JetBrains.Application.UI.Help
{
  [JetBrains.Application.ShellComponent]
  public class HelpSystem
  {
  }
}

namespace JetBrains.Application.UI.Options
{
  [AttributeUsage(AttributeTargets.Class)]
  public class OptionsPageAttribute : Attribute
  {
    public OptionsPageAttribute(string id, string name, Type icon)
    {
      Id = id;
      Name = name;
      Icon = icon;
    }

    public string Id { get; }
    public string Name { get; }
    public Type Icon { get; }
    public string ParentId { get; set; }
  }

  public class OptionsPageContext
  {
    public bool IsRider { get; set; } = true;
  }
}

namespace JetBrains.Application.UI.Options.OptionsDialog
{
  public class StoreOptionsTransactionContext
  {
    public StoreOptionsTransactionContext(ISettingsStore settingsStore) => SettingsStore = settingsStore;
    public ISettingsStore SettingsStore { get; }
  }

  /// <summary>
  /// The settings an options page edits: the layers of its context.
  /// </summary>
  public class OptionsSettingsSmartContext
  {
    public OptionsSettingsSmartContext(ISettingsStore settingsStore, ContextRange range)
    {
      StoreOptionsTransactionContext = new StoreOptionsTransactionContext(settingsStore);
      Store = settingsStore.BindToContextTransient(range);
    }

    public StoreOptionsTransactionContext StoreOptionsTransactionContext { get; }
    public object StoreUnchangedSnapshotContext => null;
    public IContextBoundSettingsStore Store { get; }
  }
}

namespace JetBrains.IDE.UI.Extensions.Validation
{
  public enum ValidationStyle
  {
    onChange,
    onFocusLost
  }

  public enum ValidationStates
  {
    validationError
  }

  public static class ValidationEx
  {
    /// <summary>
    /// The box shows the error while the rule fails on its text.
    /// </summary>
    public static TBox WithValidationRule<TBox, TValue>(this TBox box, Lifetime lifetime, Func<TValue, bool> rule, string error, ValidationStates state) where TBox : BeTextBox
    {
      box.Text.Change.Advise(lifetime, args => box.Error = rule((TValue) (object) args.New) ? null : error);
      return box;
    }
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  using JetBrains.IDE.UI.Extensions.Validation;

  public class BeTextBox : BeControl
  {
    public BeTextBox(IProperty<string> text) => Text = text;
    public IProperty<string> Text { get; }
    public string Error { get; set; }
  }

  public static class BeLayouterExtensions
  {
    public static BeGrid InAutoGrid(this BeControl control, GridOrientation orientation) => new BeGrid(new[] {control});

    public static BeGrid WithDescription(this BeControl control, string description, Lifetime lifetime, GridOrientation orientation) =>
      new BeGrid(new[] {new BeLabel(description, null), control});

    public static BeTextBox GetBeTextBox(this IProperty<string> property, Lifetime lifetime, ValidationStyle validationStyle = ValidationStyle.onChange) => new BeTextBox(property);
  }

  /// <summary>
  /// A string of a list with its check box.
  /// </summary>
  public class CheckedItemPresenter
  {
    public CheckedItemPresenter(string value, bool isChecked)
    {
      Value = value;
      IsChecked = isChecked;
    }

    public string Value { get; set; }
    public bool IsChecked { get; set; }
  }

  /// <summary>
  /// A list of strings with check boxes over an indexed settings entry; each change is written back to the entry.
  /// </summary>
  public class BeStringListWithCheckBoxes : BeControl
  {
    private readonly Action<IList<CheckedItemPresenter>, CheckedItemPresenter> myAddOrEdit;

    public BeStringListWithCheckBoxes(string title, Action<IList<CheckedItemPresenter>, CheckedItemPresenter> addOrEdit, Func<string, (IconId, RichTextModel)> presenter,
      IEnumerable<CheckedItemPresenter> items, Action<IList<CheckedItemPresenter>> write)
    {
      Title = title;
      myAddOrEdit = addOrEdit;
      Presenter = presenter;
      Items = new ObservableCollection<CheckedItemPresenter>(items);
      Items.CollectionChanged += (_, _) => write(Items);
    }

    public string Title { get; }
    public Func<string, (IconId, RichTextModel)> Presenter { get; }
    public ObservableCollection<CheckedItemPresenter> Items { get; }

    /// <summary>
    /// The Add button (no item) or a double click on an item.
    /// </summary>
    public void AddOrEdit(CheckedItemPresenter item) => myAddOrEdit(Items, item);
  }
}

namespace JetBrains.IDE.UI.Options
{
  using JetBrains.IDE.UI.Extensions;

  /// <summary>
  /// An options page as a list of controls, with the helpers that bind them to the settings of the page's context.
  /// </summary>
  public class BeSimpleOptionsPage
  {
    private readonly OptionsSettingsSmartContext mySettings;
    private readonly Lifetime myLifetime;

    public BeSimpleOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext)
    {
      myLifetime = lifetime;
      mySettings = optionsSettingsSmartContext;
    }

    public List<BeControl> Controls { get; } = new List<BeControl>();
    public OptionsSettingsSmartContext Settings => mySettings;

    public void AddHeader(string text) => Controls.Add(new BeLabel(text, null));
    public void AddCommentText(string text) => Controls.Add(new BeLabel(text, null));
    public void AddControl(BeControl control) => Controls.Add(control);
    public IDisposable Indent() => new LifetimeDefinition();

    public void AddBoolOption<TKey>(Expression<Func<TKey, bool>> entry, string text)
    {
      var property = new Property<bool>(myLifetime, text, mySettings.Store.GetValue(entry));
      property.Change.Advise(myLifetime, args => mySettings.Store.SetValue(entry, args.New));
      Controls.Add(property.GetBeCheckBox(myLifetime, text));
    }

    public BeStringListWithCheckBoxes GetStringListWithCheckBoxes<TKey>(Expression<Func<TKey, IIndexedEntry<string, bool>>> entry, string title, string addText, string emptyText,
      IIconHost iconHost, Action<IList<CheckedItemPresenter>, CheckedItemPresenter> addOrEdit, Func<string, (IconId, RichTextModel)> presenter = null)
    {
      var indexedEntry = mySettings.Store.Schema.GetIndexedEntry(entry);
      var items = mySettings.Store.EnumIndexedValues(indexedEntry).Select(pair => new CheckedItemPresenter((string) pair.Key, (bool) pair.Value));
      return new BeStringListWithCheckBoxes(title, addOrEdit, presenter, items, list =>
      {
        foreach (var key in mySettings.Store.EnumIndexedValues(indexedEntry).Keys.Cast<string>().Where(key => list.All(item => item.Value != key)))
          mySettings.Store.SetIndexedValue(entry, key, false);
        foreach (var item in list)
          mySettings.Store.SetIndexedValue(entry, item.Value, item.IsChecked);
      });
    }

    /// <summary>
    /// A dialog editing a value: its data made from the value, its content, and what OK does with the data.
    /// </summary>
    public static BeDialog GetEditDialog<TData>(Lifetime lifetime, Func<Lifetime, string, TData> createData, Func<Lifetime, TData, BeControl> createContent,
      Action<TData> onOk, string title, string value)
    {
      var data = createData(lifetime, value);
      return createContent(lifetime, data).InDialog(title, title).WithOkButton(lifetime, () => onOk(data));
    }

    /// <summary>
    /// Puts the value in place of the selected item, or adds it checked when none is selected.
    /// </summary>
    public static void ApplyNewValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem, string value)
    {
      var index = selectedItem == null ? -1 : items.IndexOf(selectedItem);
      if (index < 0)
        items.Add(new CheckedItemPresenter(value, true));
      else
        items[index] = new CheckedItemPresenter(value, selectedItem.IsChecked);
    }

    public static RichTextModel GetColoredRichTextModel(IEnumerable<(string, ColorId?)> fragments) => new RichTextModel(fragments);

    public static void AddSolutionLayerIsDefaultNotification(BeSimpleOptionsPage page, Lifetime lifetime, IIconHost iconHost, HelpSystem helpSystem, bool showHelp) =>
      page.AddCommentText("The settings are saved to the solution's layer");

    /// <summary>
    /// The solution's layer over the others when a solution is open, else the given context.
    /// </summary>
    public static OptionsSettingsSmartContext GetOptionsSettingsSmartContextForSolutionIfAvailable(OptionsSettingsSmartContext context, ISettingsStore settingsStore,
      Lifetime lifetime, ISolution solution, object unchangedSnapshotContext) =>
      solution == null ? context : new OptionsSettingsSmartContext(settingsStore, ContextRange.Smart(JetBrains.ProjectModel.DataContext.SolutionDataContextEx.ToDataContext(solution)));
  }
}

namespace JetBrains.ProjectModel.Resources
{
  public static class ProjectModelThemedIcons
  {
    public static class Assembly
    {
      public static readonly IconId Id = new IconId("Assembly");
    }
  }
}

namespace JetBrains.ReSharper.Psi.Resources
{
  public static class PsiSymbolsThemedIcons
  {
    public static class Class
    {
      public static readonly IconId Id = new IconId("Class");
    }

    public static class Method
    {
      public static readonly IconId Id = new IconId("Method");
    }
  }
}

namespace JetBrains.dotCover.Shared.Resources
{
  public static class DotCoverProductThemedIcons
  {
    public static class DotCover
    {
      public static readonly IconId Id = new IconId("DotCover");
    }
  }
}
