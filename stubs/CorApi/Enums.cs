// Stand-in for the runtime debugging interfaces' enumerations, structures and constants (JetBrains.Debugger.CorApi.ComInterop), as the ICorDebug API defines them.
namespace JetBrains.Debugger.CorApi
{
  public static class CorDebuggerConstants
  {
    public const int CORDBG_E_IL_VAR_NOT_AVAILABLE = unchecked((int) 0x80131304);
  }
}

namespace JetBrains.Debugger.CorApi.ComInterop
{
  /// <summary>
  /// Lacks several of the runtime's element types, such as ELEMENT_TYPE_VAR,
  /// ELEMENT_TYPE_GENERICINST and ELEMENT_TYPE_MVAR; the values listed match the runtime's.
  /// </summary>
  public enum CorElementType : byte
  {
    ELEMENT_TYPE_END = 0x0,
    ELEMENT_TYPE_VOID = 0x1,
    ELEMENT_TYPE_BOOLEAN = 0x2,
    ELEMENT_TYPE_CHAR = 0x3,
    ELEMENT_TYPE_I1 = 0x4,
    ELEMENT_TYPE_U1 = 0x5,
    ELEMENT_TYPE_I2 = 0x6,
    ELEMENT_TYPE_U2 = 0x7,
    ELEMENT_TYPE_I4 = 0x8,
    ELEMENT_TYPE_U4 = 0x9,
    ELEMENT_TYPE_I8 = 0xa,
    ELEMENT_TYPE_U8 = 0xb,
    ELEMENT_TYPE_R4 = 0xc,
    ELEMENT_TYPE_R8 = 0xd,
    ELEMENT_TYPE_STRING = 0xe,
    ELEMENT_TYPE_PTR = 0xf,
    ELEMENT_TYPE_BYREF = 0x10,
    ELEMENT_TYPE_VALUETYPE = 0x11,
    ELEMENT_TYPE_CLASS = 0x12,
    ELEMENT_TYPE_ARRAY = 0x14,
    ELEMENT_TYPE_I = 0x18,
    ELEMENT_TYPE_U = 0x19,
    ELEMENT_TYPE_OBJECT = 0x1c,
    ELEMENT_TYPE_SZARRAY = 0x1d
  }

  public static class CorElementTypeEx
  {
    /// <summary>
    /// Whether values of the element type are primitives: the numbers, bool, char and the native integers.
    /// </summary>
    public static bool IsPrimitive(this CorElementType type) =>
      type is >= CorElementType.ELEMENT_TYPE_BOOLEAN and <= CorElementType.ELEMENT_TYPE_R8 or CorElementType.ELEMENT_TYPE_I or CorElementType.ELEMENT_TYPE_U;
  }

  public enum CorDebugThreadState
  {
    THREAD_RUN,
    THREAD_SUSPEND
  }

  /// <summary>
  /// Lacks the runtime's MAPPING_PROLOG, MAPPING_EPILOG and MAPPING_APPROXIMATE flags.
  /// </summary>
  [System.Flags]
  public enum CorDebugMappingResult
  {
    MAPPING_NO_INFO = 0x4,
    MAPPING_UNMAPPED_ADDRESS = 0x8,
    MAPPING_EXACT = 0x10
  }

  public enum CorDebugInternalFrameType
  {
    STUBFRAME_NONE,
    STUBFRAME_M2U,
    STUBFRAME_U2M,
    STUBFRAME_APPDOMAIN_TRANSITION,
    STUBFRAME_LIGHTWEIGHT_FUNCTION,
    STUBFRAME_FUNC_EVAL
  }

  public struct COR_TYPEID
  {
    public ulong token1;
    public ulong token2;
  }

  public struct COR_ARRAY_LAYOUT
  {
    public COR_TYPEID componentID;
    public CorElementType componentType;
    public uint firstElementOffset;
    public uint elementSize;
    public uint countOffset;
    public uint rankSize;
    public uint numRanks;
    public uint rankOffset;
  }

  public struct COR_DEBUG_STEP_RANGE
  {
    public uint startOffset;
    public uint endOffset;
  }
}
