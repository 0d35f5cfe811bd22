namespace Debugger.Common.Managed
{
  /// <summary>
  /// Names of the helper that the debugger loads into the debuggee.
  /// </summary>
  public static class DebuggingHelp
  {
    public static class DebuggingHelpTypeNames
    {
      public const string TargetDebuggingHelperType = "Debugger.Common.Managed.TargetDebuggingHelper";
    }

    public static class TargetDebuggingHelper
    {
      public const string AssemblyName = "Debugger.TargetDebuggingHelper";
    }
  }
}
