/*
 * Host and launcher UI for the profiler inside Rider. Yes/no questions are shown as message boxes
 * on the dispatcher thread. Progress is handed back as a null indicator.
 */
using System;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.DotTrace.Ide.Rider
{
  public class RiderHostUI : IHostUI, ILauncherUI
  {
    private readonly IThreading myThreading;

    public RiderHostUI(IThreading threading)
    {
      myThreading = threading;
    }

    public bool ShowYesNo(string id, string message, bool defaultButton)
    {
      bool res = false;
      // The dialog runs through the dispatcher at synchronous user-action priority, and res is
      // read only after Invoke returns, so the closure's assignment carries the answer out.
      myThreading.Dispatcher.Invoke("RiderHostUI.ShowYesNo", () =>
      {
        res = MessageBox.ShowYesNo(message, "Performance Profiler", IntPtr.Zero, defaultButton);
      }, TaskPriority.SynchronousUserAction);

      return res;
    }

    public IProgressIndicator GetProgressor(Lifetime lifetime)
    {
      // A null indicator is returned, so progress reported through it is not shown anywhere.
      return NullProgressIndicator.Create();
    }
  }
}
