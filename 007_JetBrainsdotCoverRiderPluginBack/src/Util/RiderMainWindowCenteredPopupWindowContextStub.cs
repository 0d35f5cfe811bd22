using JetBrains.Application.UI.PopupLayout;

namespace JetBrains.dotCover.RiderPlugin.Backend.Util
{
  /// <summary>
  /// The popups of the back end are shown by the front end centered on its main window.
  /// </summary>
  public class RiderMainWindowCenteredPopupWindowContextStub : PopupWindowContext
  {
    public static readonly RiderMainWindowCenteredPopupWindowContextStub Instance = new RiderMainWindowCenteredPopupWindowContextStub();

    private RiderMainWindowCenteredPopupWindowContextStub()
    {
    }
  }
}
