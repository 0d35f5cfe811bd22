/*
 * Declares the contracts between the IL interpreter and the debuggee. IInterpreterContext supplies
 * everything an interpreted method touches: frame locals and arguments, creating and reading
 * values, raw memory, objects, fields, arrays, boxing, calls, reflection objects and synthetic
 * variables. IClrArithmetic does the numeric work on primitives held as plain objects instead of
 * debuggee values. IILCodeInterpreter runs a method body against such a context, and
 * IILCodeExecutor runs compiled execution data in a stack frame under evaluation options. Members
 * that take a metadata type usually take a substitution too, mapping generic type parameters to
 * the concrete types that close the type.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
  /// <summary>
  /// What the IL interpreter asks of the debuggee: values, frame slots, fields, arrays, calls and memory.
  /// </summary>
  public interface IInterpreterContext<TValue> where TValue : class
  {
    IClrArithmetic ClrArithmetic { get; }
    bool TargetIs64Bit { get; }
    void AssertTargetInvokeAllowed();

    int GetLocalsCount();
    IMetadataType[] GetFrameGenericTypeArguments();
    IMetadataType[] GetFrameGenericMethodArguments();
    TValue GetLocal(int index);
    void SetLocal(int index, TValue value);
    void SetByRefLocalPointerToValue(int index, TValue value);
    TValue GetArgument(int index);
    void SetArgument(int index, TValue value);
    long GetValueAddress(TValue value);

    TValue CreateNullReference();
    /// <summary>
    /// The first overload takes no type; the second builds a null of a given type, closed by the
    /// substitution.
    /// </summary>
    TValue CreateNullReference(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue CreateStringValue(string value);
    TValue CreatePrimitiveValue(object value);
    TValue CreateDefaultValue(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    string AsString(TValue value);
    /// <summary>
    /// The first overload reports through isPointerAddress whether the object it returns is an
    /// address; the second reads the value as the given element type.
    /// </summary>
    object AsPrimitive(TValue value, out bool isPointerAddress);
    object AsPrimitive(TValue value, ElementType elementType);
    bool IsZeroOrNull(TValue value);
    bool TryFillZeros(TValue value);
    bool IsNull(TValue value);
    bool IsReferenceValue(TValue value);
    bool IsByRef(TValue value);
    TValue DereferenceByRef(TValue value);
    IMetadataType GetValueMetadataType(TValue value);
    ISet<IMetadataType> GetComInterfaces(TValue value);

    /// <summary>
    /// Raw memory copies come in two forms: by element type for primitives, or by metadata type
    /// plus substitution for any other type. Addresses are long here, while GetReferenceAddress
    /// returns ulong.
    /// </summary>
    TValue CopyValueFromMemory(long address, ElementType elementType);
    TValue CopyValueFromMemory(long address, IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    void CopyValueToMemory(long address, TValue value, ElementType elementType);
    void CopyValueToMemory(long address, TValue value, IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    ulong GetReferenceAddress(TValue referenceValue);
    TValue GetReferenceFromAddress(long address);
    void WriteReferenceAddressToMemory(long address, TValue value);
    bool IsCopyToSupported();
    void CopyTo(TValue source, TValue dest);

    /// <summary>
    /// NewObject runs the given constructor with args; NewObjectNoConstructor allocates an instance
    /// without running any constructor.
    /// </summary>
    TValue NewObject(MethodSpecification ctor, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue[] args);
    TValue NewObjectNoConstructor(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue GetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue objRef);
    void SetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue objRef, TValue valueToSet);
    TValue GetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    void SetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue valueToSet);
    /// <summary>
    /// Creates a single-dimensional, zero-based array; the size is an int, while GetArrayLength
    /// reports a uint.
    /// </summary>
    TValue NewSzArray(IMetadataType elementType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, int size);
    uint GetArrayLength(TValue arrayValue);
    /// <summary>
    /// Takes one index per array dimension.
    /// </summary>
    TValue GetArrayElement(TValue arrayReference, params int[] indices);
    void SetArrayElement(TValue arrayReference, TValue newValue, params int[] indices);
    TValue Box(TValue value, IMetadataType reinterpretAsType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue BoxThis(TValue thisValue, IMetadataType constrainedTo, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue Unbox(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue value);
    uint SizeOf(IMetadataClassType metadataType, Dictionary<IMetadataTypeParameter, IMetadataType> substitution);

    TValue CallMethod(MethodInstantiation methodInstantiation, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, params TValue[] args);
    /// <summary>
    /// Returns whether the simplified path handled the call. The out value hands back the receiver
    /// as it stands after the call.
    /// </summary>
    bool TryPerformSimplifiedInstanceCall(MethodInstantiation methodInstantiation, TValue thisValue, TValue[] args, bool virtualCall, out TValue newThisValue);
    MethodInstantiation LookupGenericInterfaceMethodOnArray(MethodInstantiation methodInstantiation);
    TValue NormalizeReturnValue(IMetadataType returnType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, TValue returnValue);
    /// <summary>
    /// The argument is prepared before a call and checked after it;
    /// TryReAssignParameterAfterMethodCall reports through its return value whether a restored
    /// value was produced.
    /// </summary>
    TValue PrepareManagedReferenceArgBeforeCall(TValue value, IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    bool TryReAssignParameterAfterMethodCall(TValue value, IMetadataType type, Dictionary<IMetadataTypeParameter, IMetadataType> substitution, bool passedByRefAlready, out TValue restored);

    TValue GetTypeObject(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue GetMethodInfo(MethodInstantiation method, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue GetFieldInfo(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    TValue GetFieldInfoHandle(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, bool forceFieldAssemblyLoad = false);
    TValue CreateDelegateValue(MethodInstantiation targetMethod, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, IMetadataClassType delegateType, TValue targetObjectCanBeNull);

    /// <summary>
    /// Null is a possible result, so callers must check it.
    /// </summary>
    [CanBeNull] TValue GetUserObject(string name);
    /// <summary>
    /// A synthetic variable is declared with its type first, then set; GetSyntheticVariable returns
    /// the value together with that type.
    /// </summary>
    void CreateSyntheticVariable(string name, IMetadataType metadataTypeInfo, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    void SetSyntheticVariable(string name, TValue value, IMetadataType metadataClassType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution);
    (TValue value, IMetadataType metadataType) GetSyntheticVariable(string name);
    void SaveOrUpdateEvaluationResult(IMetadataType type, TValue result);
  }

  /// <summary>
  /// Two entry points: one runs a body in the context of another method, the other runs it with an
  /// explicit this value.
  /// </summary>
  public interface IILCodeInterpreter<TValue> where TValue : class
  {
    TValue ExecuteMethod(IMetadataMethod metadataMethod, IMethodBody methodBody, IMetadataMethod contextMethod);
    TValue ExecuteMethodInTypeContext(IMetadataMethod metadataMethod, IMethodBody methodBody, TValue thisValue);
  }

  /// <summary>
  /// Runs a compiled expression's method in a frame of the debuggee.
  /// </summary>
  public interface IILCodeExecutor<TValue> where TValue : class
  {
    TValue ExecuteMethod(IStackFrame frame, ExecutionDataBase executionData, IEvaluationOptions options);
  }

  /// <summary>
  /// The operation is chosen by opcode or target element type. The signed flag selects a signed or
  /// unsigned reading of the operands; Compare returns an int ordering, and ShouldBranch decides a
  /// conditional branch from two operands.
  /// </summary>
  public interface IClrArithmetic
  {
    object Conv(Opcode conv, object value);
    object Conv(object value, ElementType toType);
    object EvaluateUnary(Opcode unaryOperation, object value, bool signed);
    object EvaluateBinary(Opcode binaryOperation, object value1, object value2, bool signed);
    int Compare(Opcode opcode, object value1, object value2);
    bool ShouldBranch(Opcode branchInstruction, object value1, object value2);
  }
}
