using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.Utils
{
  public partial struct PinnedICorDebugValueCookie<T>
  {
    /// <summary>
    /// Releases the strong handle, so the value may be collected again.
    /// </summary>
    public void Dispose()
    {
      if (Success)
        (myValue as ComObject)?.QI<ICorDebugHandleValue>()?.Dispose();
      Success = false;
    }
  }
}
