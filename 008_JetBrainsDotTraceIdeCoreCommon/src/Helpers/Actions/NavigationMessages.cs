/*
 * Shows navigation failure messages in one of two ways: in the status bar, replacing its current
 * text, or as an item-less modal popup whose banner holds the error text.
 */
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class NavigationMessages
  {
    private const string NoSourceFound = "No source code found for selected method";
    private const string ResharperIsNotAvailable = "Resharper is required for navigation to work";
    private const string MoreThanOneDestination = "More than one destination found in source code";
    
    public static void ShowNoSourceFound(IStatusBar statusBar)
    {
      // Clearing first means the new message replaces any earlier status text.
      statusBar.ClearText();
      statusBar.SetText(NoSourceFound, true);
    }

    public static void ShowMultipleDestinations(IStatusBar statusBar)
    {
      statusBar.ClearText();
      statusBar.SetText(MoreThanOneDestination, true);
    }

    public static void ShowResharperUnavailable(JetPopupMenus jetPopupMenus)
    {
      ShowErrorInPopup(jetPopupMenus, ResharperIsNotAvailable);
    }

    public static void ShowErrorInPopup(JetPopupMenus jetPopupMenus, string errorText)
    {
      // A null popup service makes the call a silent no-op, so callers need not check it.
      if (jetPopupMenus == null)
      {
        return;
      }

      // ShowWhen.WithoutItems lets the menu appear despite having no items, so the banner is the
      // only thing shown.
      jetPopupMenus.ShowModal(JetPopupMenu.ShowWhen.WithoutItems, (l, menu) =>
      {
        menu.NoItemsBanner = WindowlessControlAutomation.Create(errorText);
      });
    }

    public static void ShowNoSourceFound(JetPopupMenus jetPopupMenus)
    {
      ShowErrorInPopup(jetPopupMenus, NoSourceFound);
    }
  }
}
