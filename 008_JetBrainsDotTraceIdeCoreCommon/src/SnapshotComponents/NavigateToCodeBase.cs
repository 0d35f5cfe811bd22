using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Common.Util.Metadata;
using JetBrains.DotTrace.DataStructures.Navigation;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents
{
  [SnapshotComponent]
  public class NavigateToCodeBase : INavigateToCode
  {
    private readonly JetPopupMenus myPopupMenus;

    public NavigateToCodeBase(JetPopupMenus popupMenus)
    {
      myPopupMenus = popupMenus;
    }

    public virtual bool CanNavigate(FunctionUIDm fuid)
    {
      // Subclasses that override only Navigate keep this helper-based availability check.
      return NavigateToCodeHelpers.CanNavigate(fuid);
    }

    public virtual void Navigate(FunctionUIDm fuid, bool transferFocus)
    {
      NavigationMessages.ShowResharperUnavailable(myPopupMenus);
    }

    public virtual void NavigateToSingleMatchSilently(FunctionUIDm fuid)
    {
    }
  }
}
