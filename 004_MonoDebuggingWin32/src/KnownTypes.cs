namespace Mono.Debugging.Win32
{
  /// <summary>
  /// Full names of the runtime's types that the back end looks for in the debuggee's metadata.
  /// </summary>
  public static class KnownTypes
  {
    public const string String = "System.String";

    /// <summary>
    /// The core library's class whose generic methods implement the generic collection interfaces on vectors.
    /// </summary>
    public const string SZArrayHelper = "System.SZArrayHelper";
  }
}
