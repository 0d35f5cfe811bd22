// Stand-in for the IDE platform's message boxes, status bar and popup menus (JetBrains.Util.MessageBox, JetBrains.Application.UI.*)
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Util
{
  /// <summary>
  /// Writes each message to the console; a yes/no question is answered on the console unless an answer is set.
  /// </summary>
  public static class MessageBox
  {
    public static Func<string, bool> YesNoAnswer { get; set; } = AskOnConsole;

    public static List<string> Shown { get; } = new List<string>();

    public static void ShowError(string message, string caption)
    {
      Shown.Add(message);
      Console.WriteLine($"[{caption}] error: {message}");
    }

    public static void ShowInfo(string message, string caption)
    {
      Shown.Add(message);
      Console.WriteLine($"[{caption}] {message}");
    }

    public static bool ShowYesNo(string message, string caption)
    {
      Shown.Add(message);
      return YesNoAnswer(message);
    }

    /// <summary>
    /// Owner and default button are ignored here; the platform uses them for the dialog's parent
    /// and preselected button.
    /// </summary>
    public static bool ShowYesNo(string message, string caption, IntPtr owner, bool defaultButton) => ShowYesNo(message, caption);

    private static bool AskOnConsole(string message)
    {
      Console.Write(message + " [y/N] ");
      var answer = Console.ReadLine();
      Console.WriteLine();
      return answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
    }
  }
}

namespace JetBrains.Application.StdApplicationUI.StatusBars
{
  public interface IStatusBar
  {
    void ClearText();
    void SetText(string text, bool important);
  }

  [ShellComponent]
  public class StatusBar : IStatusBar
  {
    public string Text { get; private set; }

    public void ClearText() => Text = null;

    public void SetText(string text, bool important) => Text = text;
  }
}

namespace JetBrains.Application.UI.Controls
{
  public class WindowlessControlAutomation
  {
    private WindowlessControlAutomation(string text)
    {
      Text = text;
    }

    public string Text { get; }

    public static WindowlessControlAutomation Create(string text) => new WindowlessControlAutomation(text);
  }
}

namespace JetBrains.Application.UI.Controls.JetPopupMenu
{
  using JetBrains.Application.UI.Controls;

  public class JetPopupMenu
  {
    public enum ShowWhen
    {
      WithoutItems
    }

    public WindowlessControlAutomation NoItemsBanner { get; set; }
  }

  /// <summary>
  /// Shows popup menus; keeps each shown menu.
  /// </summary>
  [ShellComponent]
  public class JetPopupMenus
  {
    public List<JetPopupMenu> Shown { get; } = new List<JetPopupMenu>();

    /// <summary>
    /// Shows nothing and ignores when: describe fills a new menu whose lifetime ends at once, and
    /// the menu is only recorded, unlike the platform's modal popup.
    /// </summary>
    public void ShowModal(JetPopupMenu.ShowWhen when, Action<Lifetime, JetPopupMenu> describe)
    {
      var menu = new JetPopupMenu();
      using (var lifetime = new LifetimeDefinition())
        describe(lifetime.Lifetime, menu);
      Shown.Add(menu);
    }
  }
}

namespace JetBrains.Application.UI.PopupLayout
{
  public abstract class PopupWindowContext
  {
  }

  public class PopupWindowContextSource
  {
    public PopupWindowContextSource()
    {
    }

    public PopupWindowContextSource(Func<JetBrains.Lifetimes.Lifetime, PopupWindowContext> create) => Create = create;

    public Func<JetBrains.Lifetimes.Lifetime, PopupWindowContext> Create { get; }
  }

  public interface IMainWindowPopupWindowContext
  {
    PopupWindowContextSource Source { get; }
  }

  [ShellComponent]
  public class MainWindowPopupWindowContext : IMainWindowPopupWindowContext
  {
    /// <summary>
    /// Create stays null here; the platform's source gives a main-window popup context.
    /// </summary>
    public PopupWindowContextSource Source { get; } = new PopupWindowContextSource();
  }
}
