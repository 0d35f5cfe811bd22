using System;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32
{
  public static class CorElementTypeUtil
  {
    /// <summary>
    /// The element type the runtime gives values of the type: the primitives', string's and object's own, else a value type (an enum too) or a class.
    /// </summary>
    public static CorElementType ToElementType(this Type type) => type.IsEnum ? CorElementType.ELEMENT_TYPE_VALUETYPE : Type.GetTypeCode(type) switch
    {
      TypeCode.Boolean => CorElementType.ELEMENT_TYPE_BOOLEAN,
      TypeCode.Char => CorElementType.ELEMENT_TYPE_CHAR,
      TypeCode.SByte => CorElementType.ELEMENT_TYPE_I1,
      TypeCode.Byte => CorElementType.ELEMENT_TYPE_U1,
      TypeCode.Int16 => CorElementType.ELEMENT_TYPE_I2,
      TypeCode.UInt16 => CorElementType.ELEMENT_TYPE_U2,
      TypeCode.Int32 => CorElementType.ELEMENT_TYPE_I4,
      TypeCode.UInt32 => CorElementType.ELEMENT_TYPE_U4,
      TypeCode.Int64 => CorElementType.ELEMENT_TYPE_I8,
      TypeCode.UInt64 => CorElementType.ELEMENT_TYPE_U8,
      TypeCode.Single => CorElementType.ELEMENT_TYPE_R4,
      TypeCode.Double => CorElementType.ELEMENT_TYPE_R8,
      TypeCode.String => CorElementType.ELEMENT_TYPE_STRING,
      _ when type == typeof(IntPtr) => CorElementType.ELEMENT_TYPE_I,
      _ when type == typeof(UIntPtr) => CorElementType.ELEMENT_TYPE_U,
      _ when type == typeof(object) => CorElementType.ELEMENT_TYPE_OBJECT,
      _ => type.IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS
    };
  }
}
