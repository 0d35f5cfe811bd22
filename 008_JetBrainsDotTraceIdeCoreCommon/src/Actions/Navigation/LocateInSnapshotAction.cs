/*
 * Registers a text-editor navigation action whose behaviour comes entirely from its base class,
 * parameterised by the snapshot navigation provider, and places it last in the open-in navigation
 * group.
 */
using JetBrains.Application.Shortcuts;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Navigation;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.ReSharper.Feature.Services.Menu;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation
{
  [Action(Title, Id = 9950, ShortcutScope = ShortcutManager.ShortcutScope.TextEditor)]
  public class LocateInSnapshotAction : ContextNavigationActionBase<NavigateToSnapshotProvider>, IInsertLast<ContextNavigateOpenInGroup>
  {
    public const string Title = "Show in Performance Snapshot";
  }
}
