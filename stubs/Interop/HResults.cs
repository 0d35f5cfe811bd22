// Stand-in for the IDE platform's HRESULT values and checks (JetBrains.Interop.WinApi.HResults, JetBrains.UI.Interop.HResultsEx)
using System;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The HRESULTs the debugger names, with their values from the Windows and runtime debugging headers.
  /// </summary>
  public enum HResults
  {
    E_NOTIMPL = unchecked((int) 0x80004001),
    E_NOINTERFACE = unchecked((int) 0x80004002),
    E_FAIL = unchecked((int) 0x80004005),
    E_INVALIDARG = unchecked((int) 0x80070057),
    CORDBG_E_CLASS_NOT_LOADED = unchecked((int) 0x80131303),
    CORDBG_E_IL_VAR_NOT_AVAILABLE = unchecked((int) 0x80131304),
    CORDBG_E_BAD_REFERENCE_VALUE = unchecked((int) 0x80131305),
    CORDBG_E_FIELD_NOT_AVAILABLE = unchecked((int) 0x80131306),
    CORDBG_E_STATIC_VAR_NOT_AVAILABLE = unchecked((int) 0x8013131A),
    CORDBG_E_BAD_THREAD_STATE = unchecked((int) 0x8013132D)
  }
}

namespace JetBrains.UI.Interop
{
  public static class HResultsEx
  {
    public static bool FAILED(this int hr) => hr < 0;

    public static bool SUCCEEDED(this int hr) => hr >= 0;

    public static bool IsOneOfHResults(this int hr, params HResults[] hresults) => hresults.Contains((HResults) hr);

    /// <summary>
    /// Throws a COM exception carrying the HRESULT and the message when the call failed.
    /// </summary>
    public static void AssertSucceeded(this int hr, string message)
    {
      if (hr.FAILED())
        throw new COMException($"{message}: {HResultHelpers.GetFullMessageForHr((HResults) hr)}", hr);
    }

    public static void Assert(HResults hr, string message) => AssertSucceeded((int) hr, message);

    public static void ThrowIfFailed(this int hr, string message, Func<string, Exception> error)
    {
      if (hr.FAILED())
        throw error($"{message}: {HResultHelpers.GetFullMessageForHr((HResults) hr)}");
    }
  }

  public static class HResultHelpers
  {
    /// <summary>
    /// The HRESULT's name where it is known and the system's text for it, or its hex value.
    /// </summary>
    public static string GetFullMessageForHr(HResults hr)
    {
      var name = Enum.IsDefined(hr) ? hr + " " : "";
      var hex = $"0x{(int) hr:X8}";
      var text = Marshal.GetExceptionForHR((int) hr)?.Message;
      return name + (string.IsNullOrEmpty(text) ? $"({hex})" : text.Contains(hex) ? text : $"{text} ({hex})");
    }
  }
}
