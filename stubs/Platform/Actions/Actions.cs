// Stand-in for the IDE platform's data context, actions and their presentation, shortcuts and clipboard (JetBrains.Application.DataContext, JetBrains.Application.UI.*)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Shortcuts;
using JetBrains.Util;

namespace JetBrains.Application.DataContext
{
  /// <summary>
  /// Holds the data of an action invocation and runs actions behind interceptors. A DataContext
  /// stores values keyed by DataConstant objects, added one at a time by With or in bulk from rules
  /// made by DefaultDataRules; each With returns the same context, and a later value for the same
  /// constant replaces the earlier one. GetData gives default for a constant that was never set,
  /// and component lookups go to the wrapped container. InterceptableAction.Execute calls every
  /// TInterceptor the context resolves in ascending Priority, passing the concrete action type,
  /// before ExecuteCore runs.
  /// </summary>
  public class DataConstant<T>
  {
    public DataConstant(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name;
  }

  public interface IDataRule
  {
    object Constant { get; }
    object Value { get; }
  }

  public static class DefaultDataRules
  {
    public static IDataRule CreateDataRule<T>(DataConstant<T> constant, T value) => new DataRule(constant, value);

    private class DataRule : IDataRule
    {
      public DataRule(object constant, object value)
      {
        Constant = constant;
        Value = value;
      }

      public object Constant { get; }
      public object Value { get; }
    }
  }

  public interface IDataContext
  {
    T GetData<T>(DataConstant<T> constant);
    T GetComponent<T>();
    T TryGetComponent<T>() where T : class;
  }

  /// <summary>
  /// The data of one action invocation (selection, caret) over the components of the container it is invoked in.
  /// </summary>
  public class DataContext : IDataContext
  {
    private readonly ComponentContainer myContainer;
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public DataContext(ComponentContainer container)
    {
      myContainer = container;
    }

    public DataContext With<T>(DataConstant<T> constant, T value)
    {
      myData[constant] = value;
      return this;
    }

    public DataContext With(IEnumerable<IDataRule> rules)
    {
      foreach (var rule in rules)
        myData[rule.Constant] = rule.Value;
      return this;
    }

    public T GetData<T>(DataConstant<T> constant) => myData.TryGetValue(constant, out var value) ? (T) value : default;

    public T GetComponent<T>() => myContainer.GetComponent<T>();

    public T TryGetComponent<T>() where T : class => myContainer.TryGetComponent<T>();
  }
}

namespace JetBrains.Application.Shortcuts
{
  public class ShortcutManager
  {
    public enum ShortcutScope
    {
      Global,
      TextEditor
    }
  }
}

namespace JetBrains.Application.UI.Actions
{
  public class ActionPresentation
  {
    public bool Visible { get; set; } = true;
  }

  public delegate bool DelegateUpdate();

  public delegate void DelegateExecute();
}

namespace JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu
{
  public interface IAction { }

  [AttributeUsage(AttributeTargets.Class)]
  public class ActionGroupAttribute : Attribute { }

  /// <summary>
  /// Places an action last in the group <typeparamref name="TGroup"/>.
  /// </summary>
  public interface IInsertLast<TGroup> { }
}

namespace JetBrains.Application.UI.ActionsRevised.Menu
{
  using JetBrains.Application.DataContext;
  using JetBrains.Application.UI.Actions;
  using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

  [AttributeUsage(AttributeTargets.Class)]
  public class ActionAttribute : Attribute
  {
    public ActionAttribute(string text)
    {
      Text = text;
    }

    public ActionAttribute(string actionId, string text)
    {
      ActionId = actionId;
      Text = text;
    }

    public string ActionId { get; }
    public string Text { get; }
    public int Id { get; set; }
    public string DefaultShortcutText { get; set; }
    public ShortcutManager.ShortcutScope ShortcutScope { get; set; }
  }

  /// <summary>
  /// An action whose update runs on the main thread.
  /// </summary>
  public interface INeedMainThreadToUpdateAction { }

  public interface IExecutableAction : IAction
  {
    bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate);
    void Execute(IDataContext context, DelegateExecute nextExecute);
  }
}

namespace JetBrains.Application.UI.Components
{
  public interface IInternalVisibilityZone : IZone { }

  public interface IUIApplication
  {
    ISettingsStore Settings { get; }
  }

  [ShellComponent]
  public class UIApplication : IUIApplication
  {
    public UIApplication(ISettingsStore settings)
    {
      Settings = settings;
    }

    public ISettingsStore Settings { get; }
  }

  /// <summary>
  /// Answers where to save a file: the suggested name in the folder the user chooses, or null when
  /// no folder is chosen (the dialog is cancelled). Keeps the folder it was opened in.
  /// </summary>
  [ShellComponent]
  public class FileSaveDialog
  {
    public FileSystemPath Folder { get; set; }

    public string OpenedIn { get; private set; }

    public FileSystemPath ChooseFile(string suggestedName, string initialDirectory = null)
    {
      OpenedIn = initialDirectory;
      return Folder?.Combine(suggestedName);
    }
  }

  [ShellComponent]
  public class Clipboard
  {
    public string Text { get; private set; }

    public void SetText(string text) => Text = text;
  }
}

namespace JetBrains.Common.Util.Shell.Actions
{
  using JetBrains.Application.DataContext;
  using JetBrains.Application.UI.Actions;
  using JetBrains.Application.UI.ActionsRevised.Menu;

  public interface IActionInterceptor
  {
    int Priority { get; }
    void DoBeforeExecute(Type actionType);
  }

  /// <summary>
  /// An action that lets every interceptor of the container see it, by priority, before it runs.
  /// </summary>
  public abstract class InterceptableAction<TInterceptor> : IExecutableAction where TInterceptor : IActionInterceptor
  {
    public virtual bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => true;

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      foreach (var interceptor in context.GetComponent<IEnumerable<TInterceptor>>().OrderBy(i => i.Priority))
        interceptor.DoBeforeExecute(GetType());
      ExecuteCore(context, nextExecute);
    }

    protected abstract void ExecuteCore(IDataContext context, DelegateExecute nextExecute);
  }
}
