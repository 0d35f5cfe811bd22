// Stand-in for the IDE platform's native string helpers (JetBrains.Util.Interop.LpwstrHelper)
using System;
using System.Runtime.InteropServices;
using JetBrains.UI.Interop;

namespace JetBrains.Util.Interop
{
  /// <summary>
  /// A native call that copies up to the buffer's length of UTF-16 characters into the buffer and tells the string's length.
  /// </summary>
  public delegate int GetLpwstr(uint bufferLength, out uint length, IntPtr buffer);

  public static class LpwstrHelper
  {
    /// <summary>
    /// Asks for the length, then for the characters; a failed call throws with the message. A C string ends at its first zero.
    /// </summary>
    public static string GetString(GetLpwstr getString, string message, bool isZeroTerminated)
    {
      getString(0, out var length, IntPtr.Zero).AssertSucceeded(message);
      var buffer = Marshal.AllocHGlobal((int) (length + 1) * sizeof(char));
      try
      {
        getString(length, out length, buffer).AssertSucceeded(message);
        var text = Marshal.PtrToStringUni(buffer, (int) length);
        var zero = text.IndexOf('\0');
        return isZeroTerminated && zero >= 0 ? text.Substring(0, zero) : text;
      }
      finally
      {
        Marshal.FreeHGlobal(buffer);
      }
    }
  }
}
