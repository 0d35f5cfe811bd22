/*
 * Shared base of the interpreter's contexts over a debuggee's values. It keeps the frame, the
 * fetch options and the arithmetic, and leaves each operation on values to a concrete context
 * through abstract members. A few steps are built here from those members: default values, boxing
 * of a constrained call's receiver, and conversion of primitives. It also maps a metadata type to
 * the runtime element type, and looks up the CreateInstance method that makes an array of any
 * element type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.RuntimeHandlesManager;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
  /// <summary>
  /// What the interpreter's contexts over a debuggee share: the frame, the options, the arithmetic and the
  /// handles, and the steps that follow from the other members.
  /// </summary>
  public abstract class InterpreterContextBase<TValue> : IInterpreterContext<TValue> where TValue : class
  {
    protected InterpreterContextBase(IStackFrame stackFrame, IValueFetchOptions options, IClrArithmetic clrArithmetic, MetadataLoader metadataLoader,
      RuntimeHandlesManager<TValue> runtimeHandlesManager)
    {
      StackFrame = stackFrame;
      Options = options;
      ClrArithmetic = clrArithmetic;
    }

    public IStackFrame StackFrame { get; }
    public IValueFetchOptions Options { get; }
    public IClrArithmetic ClrArithmetic { get; }
    public bool TargetIs64Bit => IntPtr.Size == 8;

    public void AssertTargetInvokeAllowed()
    {
      // The check fails the evaluation with this message before any call into the debuggee is set
      // up.
      if (!Options.AllowTargetInvoke)
        throw new EvaluatorException("Calling methods of the debuggee is turned off");
    }

    /// <summary>
    /// The element type that the runtime gives values of the type.
    /// </summary>
    protected static CorElementType GetElementType(IMetadataType type)
    {
      // The type is checked by the kind of its metadata first; only class types are then split by
      // name.
      switch (type)
      {
        case IMetadataArrayType arrayType:
          // A rank-one array whose IsVector is true is SZARRAY. A rank-one array whose IsVector is
          // false is ARRAY, and so is every array of higher rank.
          return arrayType.Rank == 1 && arrayType.IsVector ? CorElementType.ELEMENT_TYPE_SZARRAY : CorElementType.ELEMENT_TYPE_ARRAY;
        case IMetadataPointerType:
          return CorElementType.ELEMENT_TYPE_PTR;
        case IMetadataReferenceType:
          return CorElementType.ELEMENT_TYPE_BYREF;
        case IMetadataClassType classType:
          // Primitive, string and object types are matched by full name alone.
          switch (classType.Type.FullyQualifiedName)
          {
            case "System.Boolean": return CorElementType.ELEMENT_TYPE_BOOLEAN;
            case "System.Char": return CorElementType.ELEMENT_TYPE_CHAR;
            case "System.SByte": return CorElementType.ELEMENT_TYPE_I1;
            case "System.Byte": return CorElementType.ELEMENT_TYPE_U1;
            case "System.Int16": return CorElementType.ELEMENT_TYPE_I2;
            case "System.UInt16": return CorElementType.ELEMENT_TYPE_U2;
            case "System.Int32": return CorElementType.ELEMENT_TYPE_I4;
            case "System.UInt32": return CorElementType.ELEMENT_TYPE_U4;
            case "System.Int64": return CorElementType.ELEMENT_TYPE_I8;
            case "System.UInt64": return CorElementType.ELEMENT_TYPE_U8;
            case "System.Single": return CorElementType.ELEMENT_TYPE_R4;
            case "System.Double": return CorElementType.ELEMENT_TYPE_R8;
            case "System.IntPtr": return CorElementType.ELEMENT_TYPE_I;
            case "System.UIntPtr": return CorElementType.ELEMENT_TYPE_U;
            case "System.String": return CorElementType.ELEMENT_TYPE_STRING;
            case "System.Object": return CorElementType.ELEMENT_TYPE_OBJECT;
          }
          // Any other class type is split by whether it is a value type.
          return classType.IsValueType() ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS;
        default:
          // Any other kind of metadata type is treated as a class.
          return CorElementType.ELEMENT_TYPE_CLASS;
      }
    }

    public virtual TValue CreateDefaultValue(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      // Generic parameters are replaced first, so a T bound to int takes the primitive path below.
      var substituted = type.SubstituteGenericArguments(substitution);
      var elementType = GetElementType(substituted);
      if (elementType >= CorElementType.ELEMENT_TYPE_BOOLEAN && elementType <= CorElementType.ELEMENT_TYPE_R8 || elementType is CorElementType.ELEMENT_TYPE_I or CorElementType.ELEMENT_TYPE_U)
        return CreatePrimitiveValue(ClrArithmetic.Conv(0, (ElementType) elementType));
      // Other value types get an object made without running a constructor. Every other type gets
      // a null reference of that type, after substitution.
      return substituted.IsValueType() ? NewObjectNoConstructor(substituted, substitution) : CreateNullReference(substituted, substitution);
    }

    /// <summary>
    /// A value type that a constrained call runs on is boxed, so that the call sees an object.
    /// </summary>
    public virtual TValue BoxThis(TValue thisValue, IMetadataType constrainedTo, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) =>
      IsReferenceValue(thisValue) ? thisValue : Box(thisValue, constrainedTo, substitution);

    /// <summary>
    /// No call is made here without the debuggee: each call runs in it.
    /// </summary>
    public virtual bool TryPerformSimplifiedInstanceCall(MethodInstantiation methodInstantiation, TValue thisValue, TValue[] args, bool virtualCall, out TValue newThisValue)
    {
      // No call is simplified at this level: the out value is null and the answer is false.
      // Derived contexts may override this.
      newThisValue = null;
      return false;
    }

    /// <summary>
    /// System.Array.CreateInstance(Type, int), which makes an array of any element type.
    /// </summary>
    protected static IMetadataMethod GetArrayCreateInstanceMethod()
    {
      // The base type of an array type is System.Array. A rank-one array of NullType reaches it
      // without resolving System.Array by name.
      var arrayType = (IMetadataClassType) NullType.Instance.MakeArrayType(1).GetBaseType();
      // The parameter types are matched by full name to pick CreateInstance(Type, int) from among
      // its overloads. First throws if no method matches.
      return arrayType.Type.GetMethods().First(method => method.Name == "CreateInstance" && method.IsStatic && method.Parameters.Length == 2 &&
                                                         method.Parameters[0].Type.FullName == "System.Type" && method.Parameters[1].Type.FullName == "System.Int32");
    }

    /// <summary>
    /// The value is read as a primitive and then converted by the arithmetic to the element type
    /// asked for. Whether it was a pointer address is dropped.
    /// </summary>
    public object AsPrimitive(TValue value, ElementType elementType) => ClrArithmetic.Conv(AsPrimitive(value, out _), elementType);

    /// <summary>
    /// The rest is left to each concrete context. CreateDefaultValue relies on
    /// CreatePrimitiveValue, NewObjectNoConstructor and CreateNullReference. BoxThis relies on
    /// IsReferenceValue and Box. The converting AsPrimitive relies on the reading one.
    /// </summary>
    public abstract int GetLocalsCount();
    public abstract IMetadataType[] GetFrameGenericTypeArguments();
    public abstract IMetadataType[] GetFrameGenericMethodArguments();
    public abstract TValue GetLocal(int index);
    public abstract void SetLocal(int index, TValue value);
    public abstract void SetByRefLocalPointerToValue(int index, TValue value);
    public abstract TValue GetArgument(int index);
    public abstract void SetArgument(int index, TValue value);
    public abstract long GetValueAddress(TValue value);
    public abstract TValue CreateNullReference();
    public abstract TValue CreateNullReference(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue CreateStringValue(string value);
    public abstract TValue CreatePrimitiveValue(object value);
    public abstract string AsString(TValue value);
    public abstract object AsPrimitive(TValue value, out bool isPointerAddress);
    public abstract bool IsZeroOrNull(TValue value);
    public abstract bool TryFillZeros(TValue value);
    public abstract bool IsNull(TValue value);
    public abstract bool IsReferenceValue(TValue value);
    public abstract bool IsByRef(TValue value);
    public abstract TValue DereferenceByRef(TValue value);
    public abstract IMetadataType GetValueMetadataType(TValue value);
    public abstract ISet<IMetadataType> GetComInterfaces(TValue value);
    public abstract TValue CopyValueFromMemory(long address, ElementType elementType);
    public abstract TValue CopyValueFromMemory(long address, IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract void CopyValueToMemory(long address, TValue value, ElementType elementType);
    public abstract void CopyValueToMemory(long address, TValue value, IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract ulong GetReferenceAddress(TValue referenceValue);
    public abstract TValue GetReferenceFromAddress(long address);
    public abstract void WriteReferenceAddressToMemory(long address, TValue value);
    public abstract bool IsCopyToSupported();
    public abstract void CopyTo(TValue source, TValue dest);
    public abstract TValue NewObject(MethodSpecification ctor, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue[] args);
    public abstract TValue NewObjectNoConstructor(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue GetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue objRef);
    public abstract void SetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue objRef, TValue valueToSet);
    public abstract TValue GetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract void SetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue valueToSet);
    public abstract TValue NewSzArray(IMetadataType elementType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, int size);
    public abstract uint GetArrayLength(TValue arrayValue);
    public abstract TValue GetArrayElement(TValue arrayReference, params int[] indices);
    public abstract void SetArrayElement(TValue arrayReference, TValue newValue, params int[] indices);
    public abstract TValue Box(TValue value, IMetadataType reinterpretAsType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue Unbox(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue value);
    public abstract uint SizeOf(IMetadataClassType metadataType, Dictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue CallMethod(MethodInstantiation methodInstantiation, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, params TValue[] args);
    public abstract MethodInstantiation LookupGenericInterfaceMethodOnArray(MethodInstantiation methodInstantiation);
    public abstract TValue NormalizeReturnValue(IMetadataType returnType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue returnValue);
    public abstract TValue PrepareManagedReferenceArgBeforeCall(TValue value, IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract bool TryReAssignParameterAfterMethodCall(TValue value, IMetadataType type, Dictionary<IMetadataTypeParameter, IMetadataType> substitution, bool passedByRefAlready, out TValue restored);
    public abstract TValue GetTypeObject(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue GetMethodInfo(MethodInstantiation method, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue GetFieldInfo(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue GetFieldInfoHandle(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, bool forceFieldAssemblyLoad = false);
    public abstract TValue GetMethodAddress(MethodInstantiation methodInstantiation, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract TValue CreateDelegateValue(MethodInstantiation targetMethod, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, IMetadataClassType delegateType, TValue targetObjectCanBeNull);
    public abstract bool CanBeTreatedAsAddress(TValue originValue);
    public abstract TValue GetUserObject(string name);
    public abstract void CreateSyntheticVariable(string name, IMetadataType metadataTypeInfo, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract void SetSyntheticVariable(string name, TValue value, IMetadataType metadataClassType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    public abstract (TValue value, IMetadataType metadataType) GetSyntheticVariable(string name);
    public abstract void SaveOrUpdateEvaluationResult(IMetadataType type, TValue result);
  }
}
