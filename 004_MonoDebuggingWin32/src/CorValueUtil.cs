using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// The object behind a value of the debuggee, boxes of values, and enums seen through their underlying value.
  /// </summary>
  public static class CorValueUtil
  {
    /// <summary>
    /// The value a reference leads to, through every reference and a box on the way; a pointer is not followed. A null
    /// reference is a null reference exception of the debuggee, or, when that is not asked for, the result itself.
    /// </summary>
    [NotNull]
    public static ICorDebugValue GetRealObject([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context, bool throwIfNull = true)
    {
      var current = value;
      while (current.Type() != CorElementType.ELEMENT_TYPE_PTR && current.QI<ICorDebugReferenceValue>() is { } reference)
      {
        if (reference.IsNull())
        {
          if (throwIfNull)
            throw InterpreterErrors.ExpectedException(new NullReferenceException());
          return current;
        }
        current = reference.Dereference();
      }

      var box = current.QI<ICorDebugBoxValue>();
      if (box == null)
        return current;
      box.GetObject(out var boxed).AssertSucceeded("boxValue.GetObject()");
      return boxed;
    }

    /// <summary>
    /// The real object as the interface asked for; a value that does not answer to it is an error of the evaluation.
    /// </summary>
    [CanBeNull]
    public static T GetRealObject<T>([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context, bool throwIfNull = true) where T : ICorDebugValue
    {
      var realObject = value.GetRealObject(context, throwIfNull);
      if (!throwIfNull && realObject.Is<ICorDebugReferenceValue>() && realObject.QI<ICorDebugReferenceValue>().IsNull())
        return realObject.QI<T>();
      return realObject.QIThrowError<T>($"A value of element type {realObject.Type()} is not {typeof(T).Name}", InterpreterErrors.InvalidStateError);
    }

    /// <summary>
    /// A reference stays as it is; a value is copied into a new object of its type on the debuggee's heap, and the
    /// reference to that object is the result.
    /// </summary>
    [NotNull]
    public static ICorDebugValue Box([NotNull] ICorDebugValue value, [NotNull] CorObjectAdaptor adapter, [NotNull] CorEvaluationContext context)
    {
      if (value.Is<ICorDebugReferenceValue>())
        return value;
      var type = value.GetExactType();
      var session = adapter.Session;
      var call = new CorNewObjectNoConstructorCall(session, type.GetClass(), type.TypeParameters(false), session.GetThread(context.Thread), context.Options, context.Eval);
      var boxReference = session.RuntimeInvoke(context, call);
      var boxed = boxReference.GetRealObject(context);
      value.GetRealObject(context).CopyTo(boxed);
      return boxReference;
    }

    /// <summary>
    /// Whether the value is (or a reference leads to) a value of an enum type.
    /// </summary>
    public static bool IsEnum([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context)
    {
      var realObject = value.GetRealObject(context, false);
      return realObject.Type() == CorElementType.ELEMENT_TYPE_VALUETYPE && CorMetadataUtil.GetMetadataType(realObject.GetExactType(), context.Session).IsEnum();
    }

    /// <summary>
    /// The instance field of an enum value, which holds its number.
    /// </summary>
    [NotNull]
    public static ICorDebugValue GetEnumUnderlyingValue([NotNull] this ICorDebugValue value, [NotNull] CorEvaluationContext context)
    {
      var enumValue = value.GetRealObject<ICorDebugObjectValue>(context);
      var enumType = CorMetadataUtil.GetMetadataType(enumValue.GetExactType(), context.Session) as IMetadataClassType;
      var valueField = enumType?.Type.GetFields().FirstOrDefault(field => !field.IsStatic);
      if (valueField == null)
        throw InterpreterErrors.InvalidStateError($"{enumType?.FullName ?? "The value"} is not an enum with a value field");
      enumValue.GetClass(out var enumClass).AssertSucceeded("objectValue.GetClass()");
      enumValue.GetFieldValue(enumClass, valueField.Token.Value, out var underlyingValue).ThrowIfFailed($"Failed to read {valueField.Name} of {enumType.FullName}", InterpreterErrors.InvalidStateError);
      return underlyingValue;
    }

    /// <summary>
    /// The element type the debugger API gives values of the runtime type: a primitive's, or that of a value type or of
    /// a class.
    /// </summary>
    public static CorElementType ToElementType([NotNull] this Type type)
    {
      if (type == typeof(IntPtr))
        return CorElementType.ELEMENT_TYPE_I;
      if (type == typeof(UIntPtr))
        return CorElementType.ELEMENT_TYPE_U;
      if (type == typeof(string))
        return CorElementType.ELEMENT_TYPE_STRING;
      if (type == typeof(object))
        return CorElementType.ELEMENT_TYPE_OBJECT;
      if (type.IsArray)
        return type.IsSZArray ? CorElementType.ELEMENT_TYPE_SZARRAY : CorElementType.ELEMENT_TYPE_ARRAY;
      if (type.IsPrimitive)
        return (CorElementType) MetadataEx.ToElementType(type);
      return type.IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS;
    }
  }
}
