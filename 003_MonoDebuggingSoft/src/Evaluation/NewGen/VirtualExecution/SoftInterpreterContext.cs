/*
 * Lets the generic IL interpreter run a compiled expression against one stopped frame of a Mono
 * debuggee by mapping each interpreter operation onto soft debugger mirrors. Metadata types are
 * resolved to TypeMirror through the app domains manager. When a type belongs to the expression's
 * own assembly, that assembly is first loaded into the debuggee, once per context. Calls, object
 * creation, delegates and reflection objects run as invokes on the frame's thread, and an
 * exception thrown in the debuggee becomes an expected interpreter exception. Primitive values
 * from the interpreter's stack are converted to the declared parameter, field, element or box type
 * before they reach the debuggee.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.SyntheticVariable;
using Mono.Debugging.Soft.Utils;
using StackFrame = Mono.Debugger.Soft.StackFrame;
using Substitution = System.Collections.Generic.IDictionary<JetBrains.Metadata.Reader.API.IMetadataTypeParameter, JetBrains.Metadata.Reader.API.IMetadataType>;

namespace Mono.Debugging.Soft.Evaluation.NewGen.VirtualExecution;

/// <summary>
/// The IL interpreter's view of a frame of a Mono debuggee: values are soft debugger values, types are looked up in the frame's domain,
/// calls are invokes on the frame's thread. The soft debugger cannot read or write the debuggee's memory, so the memory operations fail.
/// </summary>
public class SoftInterpreterContext : IInterpreterContext<Value>, IDisposable
{
  private readonly IStackFrame myFrame;
  private readonly IEvaluationOptions myOptions;
  private readonly MetadataLoader myMetadataLoader;
  /// <summary>
  /// Raw image of the expression's assembly, or null; LoadAdditionalAssembly copies it byte by byte
  /// into the debuggee.
  /// </summary>
  private readonly byte[] myAdditionalAssembly;
  private readonly IMetadataAssembly myAdditionalAssemblyMetadata;
  /// <summary>
  /// Returned as given by GetLocalsCount; it is not read from the frame's method.
  /// </summary>
  private readonly int myLocalsCount;
  private readonly IUserObjects<Value> myUserObjects;
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;
  private readonly ILogger myLogger;
  /// <summary>
  /// Holds variables the expression declares, each with its substituted metadata type.
  /// </summary>
  private readonly SoftSyntheticVariableManager mySyntheticVariables;

  public SoftInterpreterContext(IStackFrame frame, IEvaluationOptions options, IClrArithmetic clrArithmetic, MetadataLoader metadataLoader, byte[] additionalAssembly,
    int localsCount, IUserObjects<Value> userObjects, SoftDebuggerAppDomainsManager appDomainsManager, ILogger logger, SoftSyntheticVariableManager syntheticVariables)
  {
    myFrame = frame;
    myOptions = options;
    ClrArithmetic = clrArithmetic;
    myMetadataLoader = metadataLoader;
    myAdditionalAssembly = additionalAssembly;
    // Parsed once here so Type can compare assembly Mvids without reparsing; a null image leaves
    // this null, and no load is ever attempted.
    myAdditionalAssemblyMetadata = additionalAssembly == null ? null : MetadataLoader.Load(additionalAssembly);
    myLocalsCount = localsCount;
    myUserObjects = userObjects;
    myAppDomainsManager = appDomainsManager;
    myLogger = logger;
    mySyntheticVariables = syntheticVariables;
  }

  /// <summary>
  /// Re-read from the wrapped frame on every access, so Domain and Thread follow whatever soft
  /// frame myFrame currently gives.
  /// </summary>
  private StackFrame Frame => myFrame.GetSoftFrame();
  private AppDomainMirror Domain => Frame.Domain;
  private ThreadMirror Thread => Frame.Thread;

  public IClrArithmetic ClrArithmetic { get; }
  public bool TargetIs64Bit => IntPtr.Size == 8;

  /// <summary>
  /// Guards NewObject, CallMethod and the assembly load. It throws an EvaluatorException, so the
  /// evaluation fails instead of yielding a debuggee exception as its result.
  /// </summary>
  public void AssertTargetInvokeAllowed()
  {
    if (!myOptions.AllowTargetInvoke)
      throw new EvaluatorException("Calling methods of the debuggee is turned off");
  }

  /// <summary>
  /// A type that names one of the compiled expression's own assembly is looked up once that assembly is loaded into the debuggee.
  /// </summary>
  private TypeMirror Type(IMetadataType type, Substitution substitution)
  {
    // The load happens only while myLoadedAdditionalAssembly is still null, so it runs at most
    // once. Substitution comes first, so a generic argument bound to one of the expression's
    // types, such as T of List<T>, also triggers it.
    if (myAdditionalAssemblyMetadata != null && myLoadedAdditionalAssembly == null && IsOfAdditionalAssembly(type.SubstituteGenericArguments(substitution)))
      LoadAdditionalAssembly();
    // Resolution must follow the load, because the load registers the new assembly with the
    // manager.
    return myAppDomainsManager.GetType(Domain, type, substitution);
  }

  /// <summary>
  /// Recurses through generic arguments and array element types. For example, Func&lt;C&gt;[],
  /// where C is in the expression's assembly, is an array of Func&lt;C&gt;, whose argument C
  /// matches by Mvid. Any other kind of type gives false.
  /// </summary>
  private bool IsOfAdditionalAssembly(IMetadataType type) => type switch
  {
    IMetadataClassType classType => classType.Type.Assembly?.Mvid == myAdditionalAssemblyMetadata.Mvid || classType.Arguments.Any(IsOfAdditionalAssembly),
    IMetadataArrayType array => IsOfAdditionalAssembly(array.ElementType),
    _ => false
  };

  /// <summary>
  /// The compiled expression's assembly loaded into the debuggee from its image by the runtime's Assembly.Load.
  /// </summary>
  private void LoadAdditionalAssembly()
  {
    AssertTargetInvokeAllowed();
    // A System.Byte array of the image's length, created in the debuggee from corlib's type.
    var image = Domain.Corlib.GetType(typeof(byte).FullName).NewArray(myAdditionalAssembly.Length);
    // Each element is written separately as a PrimitiveValue in the frame's domain.
    for (var i = 0; i < myAdditionalAssembly.Length; i++)
      image[i] = new PrimitiveValue(myAdditionalAssembly[i], Domain);
    // Setting this field marks the assembly as loaded for every later Type call.
    myLoadedAdditionalAssembly = (ObjectMirror) CallStatic(typeof(System.Reflection.Assembly), nameof(System.Reflection.Assembly.Load), image);
    // Single finds the AssemblyMirror whose assembly object equals the one Assembly.Load returned,
    // and throws if none or several match. Registering the image with its metadata lets later
    // GetType and GetMetadataType calls resolve the assembly's types.
    myAppDomainsManager.AddLoadedImage(Domain.GetAssemblies().Single(assembly => assembly.GetAssemblyObject().Equals(myLoadedAdditionalAssembly)), myAdditionalAssemblyMetadata);
  }

  /// <summary>
  /// Keeps the order of the runtime types, so position i still names the i-th generic argument.
  /// </summary>
  private IMetadataType[] MetadataTypes(IEnumerable<TypeMirror> types) => types.Select(myAppDomainsManager.GetMetadataType).ToArray();

  public int GetLocalsCount() => myLocalsCount;
  /// <summary>
  /// Empty when the frame's declaring type is not generic.
  /// </summary>
  public IMetadataType[] GetFrameGenericTypeArguments() => MetadataTypes(Frame.Method.DeclaringType.GetGenericArguments());
  public IMetadataType[] GetFrameGenericMethodArguments() => MetadataTypes(Frame.Method.GetGenericArguments());

  /// <summary>
  /// The index selects from the frame method's locals; it is not checked against myLocalsCount.
  /// </summary>
  public Value GetLocal(int index) => Frame.GetValue(Frame.Method.GetLocals()[index]);
  public void SetLocal(int index, Value value) => Frame.SetValue(Frame.Method.GetLocals()[index], value);
  /// <summary>
  /// With IsByRef always false here, a by-ref local is written as a plain local.
  /// </summary>
  public void SetByRefLocalPointerToValue(int index, Value value) => SetLocal(index, value);

  /// <summary>
  /// Argument 0 of an instance method is this.
  /// </summary>
  public Value GetArgument(int index) => Frame.Method.IsStatic ? Frame.GetValue(Frame.Method.GetParameters()[index])
    : index == 0 ? Frame.GetThis() : Frame.GetValue(Frame.Method.GetParameters()[index - 1]);

  /// <summary>
  /// Mirrors GetArgument's shift: on an instance method, index 0 writes this and index 2 writes
  /// parameter 1.
  /// </summary>
  public void SetArgument(int index, Value value)
  {
    if (!Frame.Method.IsStatic && index == 0)
      Frame.SetThis(value);
    else
      Frame.SetValue(Frame.Method.GetParameters()[Frame.Method.IsStatic ? index : index - 1], value);
  }

  /// <summary>
  /// A null reference is an untyped PrimitiveValue holding null; the typed overload below ignores
  /// its type.
  /// </summary>
  public Value CreateNullReference() => new PrimitiveValue(null, Domain);
  public Value CreateNullReference(IMetadataType type, Substitution substitution) => CreateNullReference();
  public Value CreateStringValue(string value) => Domain.CreateString(value);
  public Value CreatePrimitiveValue(object value) => new PrimitiveValue(value, Domain);

  /// <summary>
  /// The type is tested after substitution. A value type gets a new instance of the resolved
  /// mirror, and a reference type gets null.
  /// </summary>
  public Value CreateDefaultValue(IMetadataType type, Substitution substitution) =>
    type.SubstituteGenericArguments(substitution).IsValueType() ? Type(type, substitution).NewInstance() : CreateNullReference();

  /// <summary>
  /// Gives null for any non-string, including a null reference.
  /// </summary>
  public string AsString(Value value) => (value as StringMirror)?.Value;

  /// <summary>
  /// Unwraps a primitive to its raw value, an enum to its underlying value, and a pointer to its
  /// address with the flag set. A boxed primitive or enum is unboxed and unwrapped again, and the
  /// recursive call sets the flag. Structs, strings and other objects throw a verification error.
  /// </summary>
  public object AsPrimitive(Value value, out bool isPointerAddress)
  {
    isPointerAddress = value is PointerValue;
    return value switch
    {
      PrimitiveValue primitive => primitive.Value,
      EnumMirror enumValue => enumValue.Value,
      PointerValue pointer => pointer.Address,
      ObjectMirror boxed when boxed.Type.IsPrimitive || boxed.Type.IsEnum => AsPrimitive(boxed.Unbox(), out isPointerAddress),
      _ => throw InterpreterErrors.VerificationError($"A primitive is expected, not {value.Type.FullName}")
    };
  }

  /// <summary>
  /// The pointer flag is dropped, and ClrArithmetic converts the raw value to the requested element
  /// type.
  /// </summary>
  public object AsPrimitive(Value value, ElementType elementType) => ClrArithmetic.Conv(AsPrimitive(value, out _), elementType);

  /// <summary>
  /// Null and false count as zero. Other primitives are compared as decimals after a char becomes
  /// its code and IntPtr or UIntPtr becomes an integer, so '\0', 0.0 and IntPtr.Zero all give true.
  /// Enums compare their underlying value. Structs, strings and objects always give false.
  /// </summary>
  public bool IsZeroOrNull(Value value) => value switch
  {
    PrimitiveValue {Value: null} => true,
    PrimitiveValue {Value: bool flag} => !flag,
    PrimitiveValue {Value: var primitive} => Convert.ToDecimal(primitive is char c ? (int) c : primitive is IntPtr p ? p.ToInt64() : primitive is UIntPtr u ? (decimal) u.ToUInt64() : primitive) == 0,
    EnumMirror enumValue => Convert.ToDecimal(enumValue.Value) == 0,
    _ => false
  };

  /// <summary>
  /// Fixed answers for this back end: no zero fill, no by-ref values (dereferencing returns the
  /// value itself), and an empty COM interface set.
  /// </summary>
  public bool TryFillZeros(Value value) => false;
  public bool IsNull(Value value) => value.IsNull();
  /// <summary>
  /// A null counts as a reference value as well as any ObjectMirror.
  /// </summary>
  public bool IsReferenceValue(Value value) => value is ObjectMirror || value.IsNull();
  public bool IsByRef(Value value) => false;
  public Value DereferenceByRef(Value value) => value;
  public IMetadataType GetValueMetadataType(Value value) => myAppDomainsManager.GetMetadataType(value.Type);
  public ISet<IMetadataType> GetComInterfaces(Value value) => new HashSet<IMetadataType>();

  public Value CopyValueFromMemory(long address, ElementType elementType) => throw MemoryNotSupported();
  public Value CopyValueFromMemory(long address, IMetadataType metadataType, Substitution substitution) => throw MemoryNotSupported();
  public void CopyValueToMemory(long address, Value value, ElementType elementType) => throw MemoryNotSupported();
  public void CopyValueToMemory(long address, Value value, IMetadataType metadataType, Substitution substitution) => throw MemoryNotSupported();
  public Value GetReferenceFromAddress(long address) => throw MemoryNotSupported();
  public void WriteReferenceAddressToMemory(long address, Value value) => throw MemoryNotSupported();
  public long GetValueAddress(Value value) => throw MemoryNotSupported();
  /// <summary>
  /// One message serves every address-based operation above.
  /// </summary>
  private static Exception MemoryNotSupported() => new EvaluatorException("The soft debugger cannot read or write the debuggee's memory");

  /// <summary>
  /// An object's identity stands for its address, so that references compare as the same object or not.
  /// </summary>
  public ulong GetReferenceAddress(Value referenceValue) => referenceValue is ObjectMirror target ? (ulong) target.Address : 0;

  /// <summary>
  /// Reporting false tells callers not to use CopyTo, which always throws.
  /// </summary>
  public bool IsCopyToSupported() => false;
  public void CopyTo(Value source, Value dest) => throw new NotSupportedException();

  /// <summary>
  /// Checks that invokes are allowed, resolves the owner type, and finds the constructor by name
  /// and parameter types. It then converts the arguments to the constructor's parameter types and
  /// runs it on the frame's thread.
  /// </summary>
  public Value NewObject(MethodSpecification ctor, Substitution substitution, Value[] args)
  {
    AssertTargetInvokeAllowed();
    var type = Type(ctor.OwnerType, substitution);
    var method = FindMethod(type, ctor.Method, substitution);
    return Invoke(() => type.NewInstance(Thread, method, Arguments(method, args)));
  }

  /// <summary>
  /// Allocates without running any constructor, but resolving the type may still load the
  /// expression's assembly.
  /// </summary>
  public Value NewObjectNoConstructor(IMetadataType metadataType, Substitution substitution) => Type(metadataType, substitution).NewInstance();

  /// <summary>
  /// Matches by name only among the resolved type's GetFields; Single throws when none or several
  /// match.
  /// </summary>
  private FieldInfoMirror Field(FieldSpecification field, Substitution substitution) =>
    Type(field.OwnerType, substitution).GetFields().Single(candidate => candidate.Name == field.Field.Name);

  /// <summary>
  /// A struct is read by field name directly, and an object through its resolved FieldInfoMirror. A
  /// null receiver raises the debuggee-style NullReferenceException, and any other value is a
  /// verification error.
  /// </summary>
  public Value GetFieldValue(FieldSpecification fieldSpecification, Substitution substitution, Value objRef) => objRef switch
  {
    StructMirror structValue => structValue[fieldSpecification.Field.Name],
    ObjectMirror target => target.GetValue(Field(fieldSpecification, substitution)),
    _ when objRef.IsNull() => throw InterpreterErrors.ExpectedException(new NullReferenceException()),
    _ => throw InterpreterErrors.VerificationError($"No field {fieldSpecification.Field.Name} on {objRef.Type.FullName}")
  };

  /// <summary>
  /// The value is first converted to the field's declared type; for example, an int 1 stored into a
  /// bool field such as Ready becomes true.
  /// </summary>
  public void SetFieldValue(FieldSpecification fieldSpecification, Substitution substitution, Value objRef, Value valueToSet)
  {
    switch (objRef)
    {
      case StructMirror structValue:
        // The struct is written by name, but the FieldInfoMirror is still looked up to learn the
        // field's type for the conversion.
        structValue[fieldSpecification.Field.Name] = OfType(Field(fieldSpecification, substitution).FieldType, valueToSet);
        break;
      case ObjectMirror target:
        var field = Field(fieldSpecification, substitution);
        target.SetValue(field, OfType(field.FieldType, valueToSet));
        break;
      // Any receiver that is neither struct nor object, a non-null primitive included, is reported
      // as a null reference.
      default:
        throw InterpreterErrors.ExpectedException(new NullReferenceException());
    }
  }

  /// <summary>
  /// Static fields are read through the owner type, with no receiver.
  /// </summary>
  public Value GetStaticFieldValue(FieldSpecification fieldSpecification, Substitution substitution) =>
    Type(fieldSpecification.OwnerType, substitution).GetValue(Field(fieldSpecification, substitution));

  public void SetStaticFieldValue(FieldSpecification fieldSpecification, Substitution substitution, Value valueToSet)
  {
    var field = Field(fieldSpecification, substitution);
    Type(fieldSpecification.OwnerType, substitution).SetValue(field, OfType(field.FieldType, valueToSet));
  }

  /// <summary>
  /// Always creates a single-dimensional array of the resolved element type.
  /// </summary>
  public Value NewSzArray(IMetadataType elementType, Substitution substitution, int size) => Type(elementType, substitution).NewArray(size);
  public uint GetArrayLength(Value arrayValue) => (uint) ((ArrayMirror) arrayValue).Length;
  /// <summary>
  /// The params indices address multi-dimensional arrays too, as in Grid[1, 2]; InBounds turns an
  /// out-of-range index into the debuggee's exception.
  /// </summary>
  public Value GetArrayElement(Value arrayReference, params int[] indices) => InBounds(() => Array(arrayReference)[indices]);
  /// <summary>
  /// The element is converted to the array's element type, so an int 1 stored into a bool[] becomes
  /// true.
  /// </summary>
  public void SetArrayElement(Value arrayReference, Value newValue, params int[] indices) => InBounds(() => Array(arrayReference)[indices] = OfType(Array(arrayReference).Type.GetElementType(), newValue));

  /// <summary>
  /// Treats both null and a non-array value as a null receiver.
  /// </summary>
  private static ArrayMirror Array(Value value) => value as ArrayMirror ?? throw InterpreterErrors.ExpectedException(new NullReferenceException());

  /// <summary>
  /// Only IndexOutOfRangeException is translated; every other exception propagates unchanged.
  /// </summary>
  private static Value InBounds(Func<Value> access)
  {
    try
    {
      return access();
    }
    catch (IndexOutOfRangeException e)
    {
      throw InterpreterErrors.ExpectedException(e);
    }
  }

  /// <summary>
  /// A value of a value type becomes an object (a Nullable its value, or null); a primitive boxed as an enum becomes that enum.
  /// </summary>
  public Value Box(Value value, IMetadataType reinterpretAsType, Substitution substitution)
  {
    // Resolving the target type first may load the expression's assembly.
    var type = Type(reinterpretAsType, substitution);
    // The primitive is widened to long and handed to Enum.ToObject in the debuggee with the enum's
    // Type object, so the result holds the enum type rather than the integer type.
    if (type.IsEnum && value is PrimitiveValue primitive)
      return Domain.CreateBoxedValue(CallStatic(typeof(Enum), nameof(Enum.ToObject), type.GetTypeObject(), new PrimitiveValue(Convert.ToInt64(primitive.Value), Domain)));
    // For a Nullable, hasValue decides the result: true boxes the inner value, and false gives a
    // null reference, as boxing a Nullable does in the CLR.
    if (value is StructMirror nullable && reinterpretAsType.SubstituteGenericArguments(substitution).IsNullable())
      return (bool) ((PrimitiveValue) nullable["hasValue"]).Value ? Domain.CreateBoxedValue(nullable["value"]) : CreateNullReference();
    // Non-null primitives and structs are converted to the target type and then boxed, so an int 1
    // boxed as bool becomes a boxed true. Nulls and objects are already references and pass
    // through.
    return value is PrimitiveValue {Value: not null} or StructMirror ? Domain.CreateBoxedValue(OfType(type, value)) : value;
  }

  /// <summary>
  /// With a constraint this is Box; without one, primitives and structs are boxed as they are, with
  /// no type conversion.
  /// </summary>
  public Value BoxThis(Value thisValue, IMetadataType constrainedTo, Substitution substitution) =>
    constrainedTo != null ? Box(thisValue, constrainedTo, substitution) : thisValue is PrimitiveValue {Value: not null} or StructMirror ? Domain.CreateBoxedValue(thisValue) : thisValue;

  /// <summary>
  /// A boxed value type is unboxed. A null unboxed to a Nullable becomes a new instance of that
  /// Nullable, while any other null raises NullReferenceException. An already unboxed value passes
  /// through.
  /// </summary>
  public Value Unbox(IMetadataType metadataType, Substitution substitution, Value value) => value switch
  {
    ObjectMirror boxed when boxed.Type.IsValueType => boxed.Unbox(),
    _ when value.IsNull() && metadataType.SubstituteGenericArguments(substitution).IsNullable() => Type(metadataType, substitution).NewInstance(),
    _ when value.IsNull() => throw InterpreterErrors.ExpectedException(new NullReferenceException()),
    _ => value
  };

  /// <summary>
  /// Calls Marshal.SizeOf with the type's Type object in the debuggee and converts the result to
  /// U4.
  /// </summary>
  public uint SizeOf(IMetadataClassType metadataType, Dictionary<IMetadataTypeParameter, IMetadataType> substitution) =>
    (uint) AsPrimitive(CallStatic(typeof(System.Runtime.InteropServices.Marshal), nameof(System.Runtime.InteropServices.Marshal.SizeOf), Type(metadataType, substitution).GetTypeObject()), ElementType.U4);

  /// <summary>
  /// Gates the invoke, resolves the owner type, and finds the method definition. A generic method
  /// is instantiated with resolved type arguments; for example, Shape.Echo&lt;string&gt; matches
  /// Echo by its single type parameter and is then made generic with System.String.
  /// </summary>
  public Value CallMethod(MethodInstantiation methodInstantiation, Substitution substitution, params Value[] args)
  {
    AssertTargetInvokeAllowed();
    var specification = methodInstantiation.MethodSpecification;
    var owner = Type(specification.OwnerType, substitution);
    var method = FindMethod(owner, specification.Method, substitution);
    if (methodInstantiation.GenericArguments.Length > 0)
      method = method.MakeGenericMethod(methodInstantiation.GenericArguments.Select(argument => Type(argument, substitution)).ToArray());
    if (method.IsStatic)
      return Invoke(() => owner.InvokeMethod(Thread, method, Arguments(method, args)));
    // For an instance call, args[0] is the receiver, so the remaining arguments are the ones
    // paired with the parameters.
    var arguments = Arguments(method, args.Skip(1));
    // The receiver may be an object, a struct, or a non-null primitive; anything else, null
    // included, raises NullReferenceException.
    return args[0] switch
    {
      ObjectMirror target => Invoke(() => target.InvokeMethod(Thread, method, arguments)),
      StructMirror target => Invoke(() => target.InvokeMethod(Thread, method, arguments)),
      PrimitiveValue {Value: not null} target => Invoke(() => target.InvokeMethod(Thread, method, arguments)),
      _ => throw InterpreterErrors.ExpectedException(new NullReferenceException())
    };
  }

  /// <summary>
  /// An exception the debuggee throws is the result of the evaluation; a void method gives no value.
  /// </summary>
  private static Value Invoke(Func<Value> call)
  {
    try
    {
      var result = call();
      // A void method comes back as a null PrimitiveValue typed System.Void; it is turned into C#
      // null so it is not mistaken for a returned null reference.
      return result is PrimitiveValue {Value: null} && result.Type.FullName == "System.Void" ? null : result;
    }
    catch (InvocationException e)
    {
      // Only InvocationException, raised when the debuggee throws, becomes an expected exception;
      // other failures propagate.
      throw InterpreterErrors.ExpectedException(e);
    }
  }

  /// <summary>
  /// Pairs arguments with parameters by position and converts each one. Zip stops at the shorter
  /// sequence.
  /// </summary>
  private IList<Value> Arguments(MethodMirror method, IEnumerable<Value> args) =>
    args.Zip(method.GetParameters(), (argument, parameter) => OfType(parameter.ParameterType, argument)).ToList();

  /// <summary>
  /// The framework type and method name go to the frame's CallRuntime with no target, through
  /// Invoke.
  /// </summary>
  private Value CallStatic(Type type, string name, params Value[] arguments) => Invoke(() => Frame.CallRuntime(type, name, null, arguments));

  /// <summary>
  /// The runtime method of the owner with the metadata method's name and parameter types.
  /// </summary>
  private MethodMirror FindMethod(TypeMirror owner, IMetadataMethod method, Substitution substitution)
  {
    // The metadata method's parameter types, substituted with the owner's metadata type, become
    // full names for comparison with each candidate.
    var ownerMetadata = myAppDomainsManager.GetMetadataType(owner);
    var parameters = method.Parameters.Select(parameter => parameter.Type.SubstituteGenericArguments(ownerMetadata).FullName).ToArray();
    // A candidate must match the name, whether the method is static, the generic arity, and the
    // parameter type names. The first match wins, and no match throws MissingMethodException as an
    // expected exception.
    return owner.GetMethods().FirstOrDefault(candidate => candidate.Name == method.Name && candidate.IsStatic == method.IsStatic && candidate.GetGenericArguments().Length == method.TypeParameters.Length &&
                                                          SameParameters(candidate, parameters))
           ?? throw InterpreterErrors.ExpectedException(new MissingMethodException(owner.FullName, method.Name));
  }

  /// <summary>
  /// Counts are compared first. The candidate's own metadata is then found by its token and its
  /// parameter types are substituted with its declaring type. When no metadata is found, a matching
  /// count alone accepts the candidate.
  /// </summary>
  private bool SameParameters(MethodMirror candidate, string[] parameters)
  {
    var candidateParameters = candidate.GetParameters();
    if (candidateParameters.Length != parameters.Length)
      return false;
    var metadata = myAppDomainsManager.GetMetadata(candidate.DeclaringType.Assembly).Internals.GetMethodFromToken((JetBrains.Metadata.Access.MetadataToken) candidate.MetadataToken)?.Method;
    return metadata == null || metadata.Parameters.Select(parameter => parameter.Type.SubstituteGenericArguments(myAppDomainsManager.GetMetadataType(candidate.DeclaringType)).FullName).SequenceEqual(parameters);
  }

  /// <summary>
  /// Always declines, so every instance call goes through CallMethod.
  /// </summary>
  public bool TryPerformSimplifiedInstanceCall(MethodInstantiation methodInstantiation, Value thisValue, Value[] args, bool virtualCall, out Value newThisValue)
  {
    newThisValue = null;
    return false;
  }

  /// <summary>
  /// Returns the instantiation unchanged.
  /// </summary>
  public MethodInstantiation LookupGenericInterfaceMethodOnArray(MethodInstantiation methodInstantiation) => methodInstantiation;

  /// <summary>
  /// When the substituted return type is a class type and the result is a non-null primitive other
  /// than IntPtr or UIntPtr, the result is converted to that type. Substitution is already applied,
  /// so Type receives null.
  /// </summary>
  public Value NormalizeReturnValue(IMetadataType returnType, Substitution substitution, Value returnValue)
  {
    var type = returnType.SubstituteGenericArguments(substitution);
    return returnValue is PrimitiveValue {Value: not null and not IntPtr and not UIntPtr} && type is IMetadataClassType ? OfType(Type(type, null), returnValue) : returnValue;
  }

  /// <summary>
  /// A primitive where another primitive type is declared (an int for a bool, say) becomes that type.
  /// </summary>
  private Value OfType(TypeMirror type, Value value) =>
    value is PrimitiveValue {Value: not null and not IntPtr and not UIntPtr} primitive && type.IsPrimitive && type.FullName != primitive.Type.FullName
      ? CreatePrimitiveValue(ClrArithmetic.Conv(primitive.Value, Enum.Parse<ElementType>(type.Name)))
      : value;

  /// <summary>
  /// Arguments are passed unchanged, and nothing is reassigned after a call.
  /// </summary>
  public Value PrepareManagedReferenceArgBeforeCall(Value value, IMetadataType type, Substitution substitution) => value;

  public bool TryReAssignParameterAfterMethodCall(Value value, IMetadataType type, Dictionary<IMetadataTypeParameter, IMetadataType> substitution, bool passedByRefAlready, out Value restored)
  {
    restored = null;
    return false;
  }

  public Value GetTypeObject(IMetadataType metadataType, Substitution substitution) => Type(metadataType, substitution).GetTypeObject();

  /// <summary>
  /// The method's reflection object in the debuggee: resolved by its token in its owner type's module, bound to the owner type and made
  /// generic with the method's type arguments.
  /// </summary>
  public Value GetMethodInfo(MethodInstantiation method, IMetadataType genericType, Substitution substitution)
  {
    // A given genericType replaces the method's owner type.
    var typeObject = Type(genericType ?? method.MethodSpecification.OwnerType, substitution).GetTypeObject();
    // Reads the owner Type's Module, then resolves the method definition from the metadata
    // method's token within that module.
    var definition = (ObjectMirror) CallInstance((ObjectMirror) CallInstance(typeObject, typeof(Type), "get_Module"), typeof(System.Reflection.Module),
      nameof(System.Reflection.Module.ResolveMethod), new PrimitiveValue((int) method.MethodSpecification.Method.Token.Value, Domain));
    // GetMethodFromHandle with the owner's type handle binds the definition to the owner type,
    // including a constructed generic owner.
    var methodBase = CallStatic(typeof(System.Reflection.MethodBase), nameof(System.Reflection.MethodBase.GetMethodFromHandle),
      CallInstance(definition, typeof(System.Reflection.MethodBase), "get_MethodHandle"), CallInstance(typeObject, typeof(Type), "get_TypeHandle"));
    // A method with no type arguments is returned as it is.
    if (method.GenericArguments.Length == 0)
      return methodBase;
    // A System.Type array in the debuggee, filled with the resolved Type object of each type
    // argument in order.
    var arguments = Domain.Corlib.GetType(typeof(Type).FullName).NewArray(method.GenericArguments.Length);
    for (var i = 0; i < method.GenericArguments.Length; i++)
      arguments[i] = Type(method.GenericArguments[i], substitution).GetTypeObject();
    return CallInstance((ObjectMirror) methodBase, typeof(System.Reflection.MethodInfo), nameof(System.Reflection.MethodInfo.MakeGenericMethod), arguments);
  }

  /// <summary>
  /// The field's reflection object in the debuggee.
  /// </summary>
  public Value GetFieldInfo(FieldSpecification field, IMetadataType genericType, Substitution substitution)
  {
    var typeObject = Type(genericType ?? field.OwnerType, substitution).GetTypeObject();
    // Public, non-public, static and instance fields are all searched, so private and static
    // fields are found too.
    const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
    // The field is looked up by name alone.
    return CallInstance(typeObject, typeof(System.Type), nameof(System.Type.GetField), Domain.CreateString(field.Field.Name), new PrimitiveValue(all, Domain));
  }

  /// <summary>
  /// Reads the FieldHandle property of the FieldInfo that GetFieldInfo returns.
  /// </summary>
  public Value GetFieldInfoHandle(FieldSpecification field, IMetadataType genericType, Substitution substitution, bool forceFieldAssemblyLoad = false) =>
    CallInstance((ObjectMirror) GetFieldInfo(field, genericType, substitution), typeof(System.Reflection.FieldInfo), "get_FieldHandle");

  /// <summary>
  /// Null until LoadAdditionalAssembly succeeds; Type checks it so the load happens only once.
  /// </summary>
  private ObjectMirror myLoadedAdditionalAssembly;

  /// <summary>
  /// Counterpart of CallStatic that passes a receiver.
  /// </summary>
  private Value CallInstance(ObjectMirror target, Type type, string name, params Value[] arguments) => Invoke(() => Frame.CallRuntime(type, name, target, arguments));

  /// <summary>
  /// A delegate made in the debuggee by the runtime's Delegate.CreateDelegate over the method's reflection object, bound to the target where
  /// there is one.
  /// </summary>
  public Value CreateDelegateValue(MethodInstantiation targetMethod, Substitution substitution, IMetadataClassType delegateType, Value targetObjectCanBeNull)
  {
    // A null genericType makes GetMethodInfo use the method's own owner type.
    var method = GetMethodInfo(targetMethod, null, substitution);
    var type = GetTypeObject(delegateType, substitution);
    // A null target uses the two-argument CreateDelegate, with no bound receiver. Otherwise the
    // three-argument form binds the target, as new Func<int, int>(shape.Area) binds shape.
    return targetObjectCanBeNull.IsNull()
      ? CallStatic(typeof(Delegate), nameof(Delegate.CreateDelegate), type, method)
      : CallStatic(typeof(Delegate), nameof(Delegate.CreateDelegate), type, targetObjectCanBeNull, method);
  }

  public Value GetUserObject(string name) => myUserObjects.GetUserObject(name);

  /// <summary>
  /// A new synthetic variable starts at its type's default, a new instance for a value type or null
  /// for a reference, and is stored with the substituted type.
  /// </summary>
  public void CreateSyntheticVariable(string name, IMetadataType metadataTypeInfo, Substitution substitution) =>
    mySyntheticVariables.Set(name, CreateDefaultValue(metadataTypeInfo, substitution), metadataTypeInfo.SubstituteGenericArguments(substitution));

  public void SetSyntheticVariable(string name, Value value, IMetadataType metadataClassType, Substitution substitution) =>
    mySyntheticVariables.Set(name, value, metadataClassType.SubstituteGenericArguments(substitution));

  public (Value value, IMetadataType metadataType) GetSyntheticVariable(string name) => mySyntheticVariables.Get(name);

  /// <summary>
  /// The soft back end keeps no evaluation results.
  /// </summary>
  public void SaveOrUpdateEvaluationResult(IMetadataType type, Value result)
  {
  }

  /// <summary>
  /// Holds nothing that needs releasing.
  /// </summary>
  public void Dispose()
  {
  }
}
