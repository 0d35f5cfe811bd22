namespace Mono.Debugging.Win32
{
  /// <summary>
  /// Full names of the runtime's types that the back end looks for in the debuggee's metadata.
  /// </summary>
  public static class KnownTypes
  {
    public const string String = "System.String";
    public const string Array = "System.Array";
    public const string Type = "System.Type";
    public const string Int32 = "System.Int32";

    /// <summary>
    /// The core library's class whose generic methods implement the generic collection interfaces on vectors.
    /// </summary>
    public const string SZArrayHelper = "System.SZArrayHelper";
  }
}
