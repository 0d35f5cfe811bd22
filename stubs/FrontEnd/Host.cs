// Stand-in for the IDE host's back-end pieces: icons, controls, id maps, action definitions and groups sent to the front end, the solution's toolset (JetBrains.IDE.UI.*, JetBrains.ReSharper.Host.*, JetBrains.Application.UI.ActionsRevised.Loader)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.IDE.UI
{
  public interface IIconHost
  {
    IconModel Transform(IconId icon);
  }

  public abstract class IconHostBase : IIconHost
  {
    public IconModel Transform(IconId icon) => new IconModel(icon?.Name ?? "");
  }

}

namespace JetBrains.ReSharper.Host.Platform.Icons
{
  [ShellComponent]
  public class IconHost : JetBrains.IDE.UI.IconHostBase
  {
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  using JetBrains.DotTrace.Ide.Rider;
  using JetBrains.Rd.Base;
  using JetBrains.IDE.UI;

  public static class BeControls
  {
    /// <summary>
    /// In this stub the orientation and each child's sizing are dropped: the grid keeps only the
    /// controls, in the order given, unlike the IDE's grid, which lays its children out by both.
    /// </summary>
    public static BeGrid GetGrid(GridOrientation orientation, params (BeControl Control, BeSizingType Sizing)[] children) => new BeGrid(children.Select(child => child.Control));

    public static BeGrid GetAutoGrid(GridOrientation orientation, params BeControl[] children) => new BeGrid(children);

    /// <summary>
    /// In this stub the font style argument is ignored and the text becomes a plain label with no
    /// icon, whereas the IDE's rich-text helper renders the text in the given style.
    /// </summary>
    public static BeLabel GetRichText(string text, System.Drawing.FontStyle style) => new BeLabel(text, null);

    public static BeIndefiniteProgress GetIndefiniteProgress() => new BeIndefiniteProgress();

    public static BeIcon GetIcon(IconId icon, IIconHost iconHost) => new BeIcon(iconHost.Transform(icon));

    /// <summary>
    /// In this stub the lifetime is not used, so the button's state is bound to nothing, unlike the
    /// IDE's helper, which ties the button to that lifetime.
    /// </summary>
    public static BeToggleButton GetToggleButton(BeControl content, Lifetime lifetime, string text, string tooltip) => new BeToggleButton(content, text, tooltip);
  }

  public static class BeCreationExtensions
  {
    public static BeLabel GetBeLabel(string text, BeIcon icon) => new BeLabel(text, icon);

    public static BeLabel GetBeLabel(string text) => new BeLabel(text, null);

    /// <summary>
    /// In this stub the margins are dropped and the same control comes back unchanged, whereas the
    /// IDE's extension applies them around the control.
    /// </summary>
    public static BeControl WithMargin(this BeControl control, BeMargins margins) => control;

    public static BeDialog InDialog(this BeControl content, string title, string id) => new BeDialog(content, title, id);

    public static BeCheckBox GetBeCheckBox(this JetBrains.DataFlow.IProperty<bool> property, Lifetime lifetime, string text)
    {
      var checkBox = new BeCheckBox(text);
      checkBox.IsChecked.Value = property.Value;
      checkBox.IsChecked.Advise(lifetime, value => property.Value = value);
      return checkBox;
    }
  }

  public enum GridOrientation
  {
    Horizontal,
    Vertical,
    horizontal = Horizontal,
    vertical = Vertical
  }

  public enum BeSizingType
  {
    Auto,
    Fill,
    auto = Auto,
    fill = Fill
  }

  public class BeMargins
  {
    /// <summary>
    /// In this stub all four values are ignored, so every margin object is alike.
    /// </summary>
    public static BeMargins Create(int left, int top, int right, int bottom) => new BeMargins();
  }

  public class BeGrid : BeControl
  {
    public BeGrid(IEnumerable<BeControl> children) => Children = children.ToList();
    public IList<BeControl> Children { get; }

    public BeGrid AddElement(BeControl control)
    {
      Children.Add(control);
      return this;
    }
  }

  public class BeCheckBox : BeControl
  {
    public BeCheckBox(string text) => Text = text;
    public string Text { get; }
    public RdProperty<bool> IsChecked { get; } = new RdProperty<bool>(false);
  }

  /// <summary>
  /// A dialog with its content, an OK button's action and a footer.
  /// </summary>
  public class BeDialog : BeControl
  {
    public BeDialog(BeControl content, string title, string id)
    {
      Content = content;
      Title = title;
      Id = id;
    }

    public BeControl Content { get; }
    public string Title { get; }
    public string Id { get; }
    public Action OkAction { get; private set; }
    public BeControl Footer { get; private set; }

    public BeDialog WithOkButton(Lifetime lifetime, Action ok)
    {
      OkAction = ok;
      return this;
    }

    public BeDialog WithCustomFooter(BeControl footer)
    {
      Footer = footer;
      return this;
    }
  }

  public interface IDialogHost
  {
    void Show(Func<Lifetime, BeControl> createDialog, Lifetime lifetime, Action onDisposed);
  }

  public static class DialogHostEx
  {
    public static void Show(this IDialogHost host, Func<Lifetime, BeControl> createDialog) => host.Show(createDialog, Lifetime.Eternal, () => { });
  }

  /// <summary>
  /// Shows each dialog and closes it at once with the answer a caller set: OK runs the dialog's OK action, or it is cancelled.
  /// </summary>
  [ShellComponent]
  public class DialogHost : IDialogHost
  {
    public bool AnswerOk { get; set; }

    /// <summary>
    /// What the user types into a dialog before answering.
    /// </summary>
    public Action<BeDialog> Fill { get; set; }

    public List<BeDialog> Shown { get; } = new List<BeDialog>();

    /// <summary>
    /// Unlike the IDE's dialog host, this stub never waits for a user: the dialog is built on a
    /// nested lifetime that ends before onDisposed runs, so anything advised on that lifetime is
    /// already terminated then, and the OK action runs only if AnswerOk is set, otherwise the
    /// dialog counts as cancelled; a created control that is not a BeDialog makes the cast throw.
    /// </summary>
    public void Show(Func<Lifetime, BeControl> createDialog, Lifetime lifetime, Action onDisposed)
    {
      using (var dialogLifetime = lifetime.CreateNested())
      {
        var dialog = (BeDialog) createDialog(dialogLifetime.Lifetime);
        Shown.Add(dialog);
        Fill?.Invoke(dialog);
        if (AnswerOk)
          dialog.OkAction?.Invoke();
      }
      onDisposed();
    }
  }

  public static class ViewToModelMapEx
  {
    /// <summary>
    /// For each row of the view, the index of its item, the items ordered by the sort keys (each naming the comparer of its column).
    /// </summary>
    public static List<int> BuildViewToModelMap<T>(this IList<T> items, SortKey[] sortKeys, Comparer<T>[] comparers)
    {
      var indices = Enumerable.Range(0, items.Count).ToList();
      indices.Sort((x, y) =>
      {
        foreach (var key in sortKeys ?? new SortKey[0])
        {
          var result = comparers[key.Column].Compare(items[x], items[y]);
          if (result != 0)
            return key.Order == OrderBy.Descending ? -result : result;
        }
        return x.CompareTo(y);
      });
      return indices;
    }
  }
}

namespace JetBrains.IDE.UI.Extensions.Properties
{
  /// <summary>
  /// Gives each item an id the front end can name it by.
  /// </summary>
  public class IdMap<T>
  {
    private readonly Dictionary<string, T> myNodes = new Dictionary<string, T>();
    private int myLastId;

    public string AddAndGenerateId(T node)
    {
      var id = (++myLastId).ToString();
      myNodes[id] = node;
      return id;
    }

    public bool TryGetNode(string id, out T node) => myNodes.TryGetValue(id, out node);

    public void RemoveByNode(T node)
    {
      foreach (var id in myNodes.Where(pair => Equals(pair.Value, node)).Select(pair => pair.Key).ToList())
        myNodes.Remove(id);
    }
  }
}

namespace JetBrains.Application.UI.ActionsRevised.Loader
{
  public interface IActionDefWithId
  {
    string ActionId { get; }
    Type ActionType { get; }
  }

  public interface IActionDefs
  {
    string GetActionId<T>();
    string GetActionId(Type actionType);
    IActionDefWithId GetActionDef(string actionId);
  }

  /// <summary>
  /// The actions and groups of the loaded assemblies by id: the id the action attribute gives, else the type's name.
  /// </summary>
  [ShellComponent]
  public class ActionDefs : IActionDefs
  {
    private readonly Dictionary<string, Type> myTypes;

    public ActionDefs(ComponentContainer container)
    {
      myTypes = container.Assemblies.SelectMany(assembly => assembly.GetTypes())
        .Where(type => typeof(IAction).IsAssignableFrom(type) && !type.IsAbstract)
        .GroupBy(GetId).ToDictionary(group => group.Key, group => group.First());
    }

    public string GetActionId<T>() => GetId(typeof(T));

    public string GetActionId(Type actionType) => GetId(actionType);

    public IActionDefWithId GetActionDef(string actionId) => myTypes.TryGetValue(actionId, out var type) ? new ActionDef(actionId, type) : null;

    private static string GetId(Type type) => type.GetCustomAttribute<ActionAttribute>()?.ActionId ?? type.Name;

    private class ActionDef : IActionDefWithId
    {
      public ActionDef(string actionId, Type actionType)
      {
        ActionId = actionId;
        ActionType = actionType;
      }

      public string ActionId { get; }
      public Type ActionType { get; }
    }
  }

  public static class ActionDefEx
  {
    public static string GetActionId<T>(IActionDefs actionDefs) => actionDefs.GetActionId<T>();
  }
}

namespace JetBrains.ReSharper.Host.Features.Actions
{
  using JetBrains.Application.UI.ActionsRevised.Loader;
  using JetBrains.IDE.UI;

  /// <summary>
  /// Describes actions for the front end; a subclass overrides what it sends for some of them.
  /// </summary>
  public class ActionModelOverridingTransformer
  {
    /// <summary>
    /// In this stub the icon host is ignored, so every description carries a null icon unless
    /// Override is handed one, whereas the IDE's transformer converts action icons through it.
    /// </summary>
    public ActionModelOverridingTransformer(IconHostBase iconHost)
    {
    }

    public ActionDescriptionModel Transform(IActionDefWithId action) => TransformAction(action);

    protected virtual ActionDescriptionModel TransformAction(IActionDefWithId action) => Describe(action);

    protected ActionDescriptionModel Override(IActionDefWithId action, string text, string shortcut, string icon)
    {
      var model = Describe(action);
      return new ActionDescriptionModel(model.ActionId, text ?? model.Text, shortcut ?? model.Shortcut, icon ?? model.Icon);
    }

    private static ActionDescriptionModel Describe(IActionDefWithId action)
    {
      var attribute = action.ActionType.GetCustomAttribute<ActionAttribute>();
      return new ActionDescriptionModel(action.ActionId, attribute?.Text, attribute?.DefaultShortcutText, null);
    }
  }
}

namespace JetBrains.ReSharper.Host.Features
{
  using JetBrains.Application.UI.ActionsRevised.Loader;
  using JetBrains.ReSharper.Host.Features.Actions;

  /// <summary>
  /// Sends action groups to the front end: the actions a group lists in its constructor, and those inserted into it, as the transformer describes them.
  /// </summary>
  [ShellComponent]
  public class RiderActionGroupHost
  {
    private readonly IActionDefs myActionDefs;
    private readonly ComponentContainer myContainer;

    public RiderActionGroupHost(IActionDefs actionDefs, ComponentContainer container)
    {
      myActionDefs = actionDefs;
      myContainer = container;
    }

    public Dictionary<string, List<ActionDescriptionModel>> Sent { get; } = new Dictionary<string, List<ActionDescriptionModel>>();

    public void SendGroupId(string groupId, ActionModelOverridingTransformer transformer)
    {
      var group = myActionDefs.GetActionDef(groupId).ActionType;
      var listed = group.GetConstructors().SelectMany(c => c.GetParameters()).Select(p => p.ParameterType);
      var inserted = myContainer.Assemblies.SelectMany(a => a.GetTypes()).Where(typeof(IInsertLast<>).MakeGenericType(group).IsAssignableFrom);
      Sent[groupId] = listed.Concat(inserted)
        .Select(type => transformer.Transform(myActionDefs.GetActionDef(myActionDefs.GetActionId(type))))
        .ToList();
    }
  }
}

namespace JetBrains.ReSharper.Host.Features.Toolset
{
  using JetBrains.ProjectModel;

  public class RuntimeExecutable
  {
    public RuntimeExecutable(FileSystemPath exePath)
    {
      ExePath = exePath;
    }

    public FileSystemPath ExePath { get; }
  }

  public class DotNetCoreToolset
  {
    public DotNetCoreToolset(RuntimeExecutable cli)
    {
      Cli = cli;
    }

    public RuntimeExecutable Cli { get; }
  }

  public interface IRiderSolutionToolset
  {
    RuntimeExecutable GetMonoRuntime();
    DotNetCoreToolset GetDotNetCoreToolset();
  }

  /// <summary>
  /// The runtimes the solution runs on: the mono and dotnet executables found on the PATH.
  /// </summary>
  [SolutionComponent]
  public class RiderSolutionToolset : IRiderSolutionToolset
  {
    public RuntimeExecutable GetMonoRuntime() => Find("mono");

    public DotNetCoreToolset GetDotNetCoreToolset() => Find("dotnet") is { } cli ? new DotNetCoreToolset(cli) : null;

    private static RuntimeExecutable Find(string name)
    {
      var file = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(folder => Path.Combine(folder, PlatformUtil.IsRunningUnderWindows ? name + ".exe" : name))
        .FirstOrDefault(File.Exists);
      return file == null ? null : new RuntimeExecutable(FileSystemPath.Parse(file));
    }
  }
}

namespace JetBrains.ReSharper.Host.Env
{
  public interface IRiderProductEnvironmentZone : IZone { }
}

namespace JetBrains.ReSharper.Host.Product
{
  public interface IRiderFeatureZone : IZone { }
}

namespace JetBrains.Common.SubsystemsManagement
{
  public interface ISubsystemsManagementZone : IZone { }
}

namespace JetBrains.Common.Timeline.Framework.Interface
{
  public interface ITimelineFrameworkZone : IZone { }
}
