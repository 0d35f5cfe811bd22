/*
 * Connects the expression evaluator to the debuggee. CorObjectAdaptor turns host values into
 * debuggee values, calls static methods, and splits a frame's type arguments between a method and
 * its class. CorDebuggingHelper builds reflection objects (Type, MethodInfo, FieldInfo, GC
 * handles, delegates, loaded assemblies) by calling core-library methods in the debuggee through
 * CorTypeUniverse.Call. That method finds a type by name in the frame's app domain and runs the
 * selected method through the metadata-lite invocator. CorReifiedType pairs an ICorDebugType with
 * lite metadata and reads static members only when asked, running the class constructor before any
 * static field is read. CorTypeUniverse maps metadata types to ICorDebugType by searching the
 * domain's modules, and remembers the types whose class constructor it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using MetadataLite.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Autofac;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Values;
using TypeSystem;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// The back end's side of the expression evaluator: values made from primitives, and calls of static methods.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorObjectAdaptor : IObjectValueAdaptor<CorEvaluationContext, ICorDebugType, ICorValue>, IInvocator<CorEvaluationContext, ICorDebugType, ICorValue>
  {
    public CorObjectAdaptor(CorDebuggerSession session)
    {
      Session = session;
    }

    public CorDebuggerSession Session { get; }

    /// <summary>
    /// The adaptor serves as its own invocator.
    /// </summary>
    public IInvocator<CorEvaluationContext, ICorDebugType, ICorValue> Invocator => this;

    /// <summary>
    /// A value of the debuggee holding the host value: a string, null or a primitive.
    /// </summary>
    public ICorValue CreateValue(CorEvaluationContext context, object value) => value switch
    {
      null => SimpleCorValue.Create(context.Eval.CreateValue(CorElementType.ELEMENT_TYPE_CLASS, null, out var nullValue) == 0 ? nullValue : throw new EvaluatorException("Cannot make a null value")),
      string text => SimpleCorValue.Create(Session.NewString(context, text)),
      _ => SimpleCorValue.Create(context.NewPrimitive(value))
    };

    /// <summary>
    /// The type's static method of the name that takes as many arguments, run by the evaluator; a call that outlasts the context's timeout fails.
    /// </summary>
    public Task<ICorValue> InvokeStaticMethod(CorEvaluationContext context, ICorDebugType type, string methodName, params ICorValue[] arguments)
    {
      var metadataType = CorMetadataUtil.GetMetadataType(type, Session).ToLite();
      // Takes the first static method with the right name and argument count. With several
      // overloads of the same arity, the order of GetMethods decides. No match throws
      // MissingMethodException.
      var method = metadataType.GetMethods().FirstOrDefault(candidate => candidate.IsStatic && candidate.Name == methodName && candidate.Parameters.Length == arguments.Length)
                   ?? throw new MissingMethodException(metadataType.FullName, methodName);
      var invocator = Session.Components.Resolve<IMetadataLiteInvocator<ICorValue>>();
      // Runs on a thread-pool thread with no method type arguments and no this object.
      var call = Task.Run(() => invocator.CallMethod(context.StackFrame, context.Options, metadataType, method, new IMetadataTypeLite[0], null, arguments));
      // The timeout is taken in milliseconds. If the call finishes in time, its task is returned.
      // If it fails in time, Wait throws the failure wrapped in an AggregateException rather than
      // returning a faulted task. Past the timeout, a task faulted with TimeoutException is
      // returned.
      return call.Wait(context.Options.EvaluationTimeout) ? call : Task.FromException<ICorValue>(new TimeoutException($"{metadataType.FullName}.{methodName} did not return in {context.Options.EvaluationTimeout} ms"));
    }

    /// <summary>
    /// Whether the value (a box or a reference seen through) is a primitive or a string.
    /// </summary>
    public bool IsPrimitive(CorEvaluationContext context, ICorValue value) => value.Value.GetRealObject(context, false).Type() is
      >= CorElementType.ELEMENT_TYPE_BOOLEAN and <= CorElementType.ELEMENT_TYPE_STRING or CorElementType.ELEMENT_TYPE_I or CorElementType.ELEMENT_TYPE_U;

    /// <summary>
    /// The frame's type arguments that belong to the method: those after the declaring type's.
    /// </summary>
    public List<ICorDebugType> GetMethodGenericTypes(IMetadataMethod method, ICorDebugFrame frame) =>
      frame.GetTypeParamEnumWithSkip(method.DeclaringType.TypeParameters.Length).Take(method.TypeParameters.Length).ToList();

    /// <summary>
    /// The function's class, instantiated with the frame's type arguments that belong to it: its first ones.
    /// </summary>
    public ICorDebugType GetEnclosingTypeForILFrame(ICorDebugFunction function, ICorDebugFrame frame)
    {
      // Needs metadata for the function; without it the function's token is reported in hex.
      var declaringType = Utils.CorMetadataUtil.GetMethodInfo(function, Session)?.Method.DeclaringType ??
                          throw new InvalidOperationException($"No metadata for the function 0x{function.GetToken():X8}");
      // GetParameterizedType needs VALUETYPE for structs and CLASS for everything else.
      var elementType = declaringType.IsValueType() ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS;
      JetBrains.UI.Interop.HResultsEx.AssertSucceeded(function.GetClass(out var corClass), "ICorDebugFunction.GetClass");
      // The frame lists the class's type arguments before the method's. For Outer<int>.M<string>
      // it lists [int, string]; the class has one parameter, so Take(1) gives [int].
      JetBrains.UI.Interop.HResultsEx.AssertSucceeded(corClass.GetParameterizedType(elementType,
        frame.GetTypeParamEnumWithSkip().Take(declaringType.TypeParameters.Length).ToArray(), out var type), "ICorDebugClass.GetParameterizedType");
      return type;
    }

    /// <summary>
    /// The state machine's type arguments that belong to the kickoff method: its last ones.
    /// </summary>
    public List<ICorDebugType> GetAsyncMethodGenericTypesFromStateMachine(IMetadataMethod kickoffMethod, [CanBeNull] ICorDebugValue stateMachine)
    {
      // A missing state machine or a non-generic kickoff method needs no arguments.
      if (stateMachine == null || kickoffMethod.TypeParameters.Length == 0)
        return new List<ICorDebugType>();
      // The state machine's arguments end with the method's own. With arguments [A, B, C] and two
      // method type parameters, Skip(1) gives [B, C].
      var arguments = stateMachine.GetExactType().TypeParameters(false);
      return arguments.Skip(arguments.Length - kickoffMethod.TypeParameters.Length).ToList();
    }
  }

  /// <summary>
  /// Runs the runtime's own methods in the debuggee for the evaluator: type objects, reflection objects, handles,
  /// delegates and assembly loads.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDebuggingHelper : IDebuggingHelper<ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorDebuggingHelper(CorDebuggerSession session)
    {
      mySession = session;
    }

    /// <summary>
    /// Holds assemblies loaded from bytes by LoadAssembly, keyed by MVID, so that GetTypeObject can
    /// ask their Assembly object for types instead of resolving by name.
    /// </summary>
    private readonly Dictionary<Guid, ICorValue> myLoadedAssemblies = new Dictionary<Guid, ICorValue>();

    /// <summary>
    /// The session's type universe must be a CorTypeUniverse, or the cast throws.
    /// </summary>
    private CorTypeUniverse Universe => (CorTypeUniverse) mySession.TypeUniverse;
    /// <summary>
    /// Read at each call, so changes to the session's options apply to later calls.
    /// </summary>
    private IValueFetchOptions Options => mySession.EvaluationOptions;

    /// <summary>
    /// Picks the method by name and argument count. A non-null thisObject makes it an instance
    /// call.
    /// </summary>
    private ICorValue Call(IStackFrame frame, string typeName, string methodName, [CanBeNull] ICorValue thisObject, params ICorValue[] arguments) =>
      Universe.Call(frame, Options, typeName, methodName, thisObject, arguments);

    /// <summary>
    /// Matches the exact parameter type names in order, which separates overloads of the same
    /// arity.
    /// </summary>
    private ICorValue Call(IStackFrame frame, string typeName, string methodName, string[] parameterTypes, [CanBeNull] ICorValue thisObject, params ICorValue[] arguments) =>
      Universe.Call(frame, Options, typeName, method => method.Name == methodName && method.Parameters.Select(parameter => parameter.Type.FullName).SequenceEqual(parameterTypes), thisObject, arguments);

    /// <summary>
    /// Each of these helpers creates a new value in the debuggee through a fresh context built from
    /// the frame.
    /// </summary>
    private ICorValue String(IStackFrame frame, string value) => SimpleCorValue.Create(mySession.NewString(frame.CorContext(Options), value));
    private ICorValue Primitive(IStackFrame frame, object value) => SimpleCorValue.Create(frame.CorContext(Options).NewPrimitive(value));

    /// <summary>
    /// The debuggee's System.Type of the type: a class by its assembly-qualified name, made generic, array, pointer or by-ref from its parts.
    /// </summary>
    public ICorValue GetTypeObject(IStackFrame frame, IMetadataType metadataType)
    {
      // Recursive: arrays, pointers and by-refs are built from the Type object of their element
      // type.
      switch (metadataType)
      {
        case IMetadataArrayType array:
          // For int[,] this gets typeof(int) and then calls MakeArrayType with rank 2.
          return MakeArrayType(frame, GetTypeObject(frame, array.ElementType), array.Rank);
        case IMetadataPointerType pointer:
          return Call(frame, "System.Type", "MakePointerType", GetTypeObject(frame, pointer.Type));
        case IMetadataReferenceType reference:
          return Call(frame, "System.Type", "MakeByRefType", GetTypeObject(frame, reference.Type));
        case IMetadataClassType classType:
          // Appending the assembly's full name gives an assembly-qualified name, so Type.GetType
          // can search outside the core library.
          var name = classType.Type.Assembly?.AssemblyName is { } assembly ? $"{classType.FullyQualifiedName}, {assembly.FullName}" : classType.FullyQualifiedName;
          // The true argument is throwOnError, so an unknown type fails in the debuggee.
          // Assemblies recorded by LoadAssembly are asked through their Assembly object instead.
          var definition = classType.Type.Assembly is { } declaring && myLoadedAssemblies.TryGetValue(declaring.Mvid, out var loaded)
            ? Call(frame, "System.Reflection.Assembly", "GetType", new[] {"System.String", "System.Boolean"}, loaded, String(frame, classType.FullyQualifiedName), Primitive(frame, true))
            : Call(frame, "System.Type", "GetType", new[] {"System.String", "System.Boolean"}, null, String(frame, name), Primitive(frame, true));
          // A non-generic type is complete as found. A generic one found by name is the open
          // definition and still needs its arguments.
          if (classType.Arguments.Length == 0)
            return definition;
          // The argument Type objects go into a new Type[] in order. For List<int> this amounts to
          // typeof(List<>).MakeGenericType(new[] {typeof(int)}).
          var arguments = NewArray(frame, "System.Type", classType.Arguments.Select(argument => GetTypeObject(frame, argument)).ToArray());
          return Call(frame, "System.Type", "MakeGenericType", definition, arguments);
        default:
          // Any other kind of metadata type has no Type object here.
          throw new EvaluatorException($"No type object for {metadataType.FullName}");
      }
    }

    private ICorValue NewArray(IStackFrame frame, string elementTypeName, ICorValue[] elements)
    {
      var context = frame.CorContext(Options);
      // The name must parse to a class type. The element type is resolved in the frame's app
      // domain.
      var elementType = Universe.GetReifiedType(context.AppDomain.GetID(), Universe.GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName(elementTypeName)));
      var array = mySession.NewParametrizedArray(context, elementType.CorType, elements.Length);
      var arrayValue = array.GetRealObject<ICorDebugArrayValue>(context);
      // Copies the elements in order into the new array.
      for (var i = 0; i < elements.Length; i++)
        elements[i].Value.CopyTo(arrayValue.GetElement(i));
      return SimpleCorValue.Create(array);
    }

    /// <summary>
    /// Rank 1 uses the parameterless overload, which gives a vector T[]. MakeArrayType(1) would
    /// give a one-dimensional multi-dimensional array instead.
    /// </summary>
    public ICorValue MakeArrayType(IStackFrame frame, ICorValue elementTypeObject, int rank) => rank == 1
      ? Call(frame, "System.Type", "MakeArrayType", elementTypeObject)
      : Call(frame, "System.Type", "MakeArrayType", elementTypeObject, Primitive(frame, rank));

    public ICorValue GCHandleAllocAddress(IStackFrame frame, ICorValue value)
    {
      // GCHandle.Alloc(object) makes a normal handle, which keeps the object alive until the
      // handle is freed.
      var handle = Call(frame, "System.Runtime.InteropServices.GCHandle", "Alloc", new[] {"System.Object"}, null, value);
      // The cast to ICorValue selects the overload with a this object instead of the one with
      // parameter types. The null this makes it a static call.
      return Call(frame, "System.Runtime.InteropServices.GCHandle", "ToIntPtr", (ICorValue) null, handle);
    }

    public ICorValue GCHandleFreeByAddress(IStackFrame frame, ICorValue address)
    {
      // A raw 64-bit value is rewrapped as IntPtr so that it matches FromIntPtr's parameter. Any
      // other value is passed as it is.
      var pointer = address.Value.QI<ICorDebugGenericValue>()?.GetValue() is long value ? Primitive(frame, new IntPtr(value)) : address;
      var handle = Call(frame, "System.Runtime.InteropServices.GCHandle", "FromIntPtr", (ICorValue) null, pointer);
      // Free is an instance method of the handle struct, so the handle is passed as this with no
      // arguments.
      return Call(frame, "System.Runtime.InteropServices.GCHandle", "Free", handle);
    }

    /// <summary>
    /// The Assembly returned by LoadFrom is not kept.
    /// </summary>
    public void LoadAssemblyFromLocation(IStackFrame frame, string location) =>
      Call(frame, "System.Reflection.Assembly", "LoadFrom", new[] {"System.String"}, null, String(frame, location));

    public ICorValue LoadAssembly(IStackFrame frame, byte[] assembly, [CanBeNull] byte[] symbols)
    {
      var image = Bytes(frame, assembly);
      // With symbols, the overload taking the image and the symbol bytes is used.
      var loaded = symbols == null
        ? Call(frame, "System.Reflection.Assembly", "Load", new[] {"System.Byte[]"}, null, image)
        : Call(frame, "System.Reflection.Assembly", "Load", new[] {"System.Byte[]", "System.Byte[]"}, null, image, Bytes(frame, symbols));
      // The MVID is read from the host's copy of the image, so the debuggee is not asked for it.
      using var reader = new System.Reflection.PortableExecutable.PEReader(new System.IO.MemoryStream(assembly));
      var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(reader);
      // A later load with the same MVID replaces the earlier entry.
      myLoadedAssemblies[metadata.GetGuid(metadata.GetModuleDefinition().Mvid)] = loaded;
      return loaded;
    }

    private ICorValue Bytes(IStackFrame frame, byte[] bytes)
    {
      var context = frame.CorContext(Options);
      // The array is created with element type U1 (byte), no element class, and the input's
      // length.
      var array = mySession.NewArray(context, CorElementType.ELEMENT_TYPE_U1, null, bytes.Length);
      var arrayValue = array.GetRealObject<ICorDebugArrayValue>(context);
      // Writes each byte to the debuggee separately.
      for (var i = 0; i < bytes.Length; i++)
        arrayValue.GetElement(i).QIStrong<ICorDebugGenericValue>().SetValue(bytes[i]);
      return SimpleCorValue.Create(array);
    }

    /// <summary>
    /// The member of the owner type's module by its token, bound to the owner type where it is generic.
    /// </summary>
    private ICorValue OwnerModule(IStackFrame frame, IMetadataType ownerType, out ICorValue typeObject)
    {
      // The Type object is also handed back, so callers can use its handle or look up members on
      // it.
      typeObject = GetTypeObject(frame, ownerType);
      return Call(frame, "System.Type", "get_Module", typeObject);
    }

    public ICorValue GetMethodInfo(IStackFrame frame, MethodInstantiation method, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      // An explicit generic type takes the place of the method's owner. In both cases the
      // substitution is applied first.
      var ownerType = (genericType ?? method.MethodSpecification.OwnerType).SubstituteGenericArguments(substitution);
      var module = OwnerModule(frame, ownerType, out var typeObject);
      // Resolving by token gives the method as declared on the generic definition when the owner
      // is generic.
      var methodBase = Call(frame, "System.Reflection.Module", "ResolveMethod", new[] {"System.Int32"}, module, Primitive(frame, (int) method.MethodSpecification.Method.Token.Value));
      // For a constructed owner, the method is rebound to it through its method handle and the
      // constructed type's handle.
      if (ownerType is IMetadataClassType {Arguments.Length: > 0})
        methodBase = Call(frame, "System.Reflection.MethodBase", "GetMethodFromHandle", new[] {"System.RuntimeMethodHandle", "System.RuntimeTypeHandle"}, null,
          Call(frame, "System.Reflection.MethodBase", "get_MethodHandle", methodBase), Call(frame, "System.Type", "get_TypeHandle", typeObject));
      // A non-generic method is complete. Otherwise its argument types are substituted, turned
      // into Type objects and applied with MakeGenericMethod.
      if (method.GenericArguments.Length == 0)
        return methodBase;
      var arguments = NewArray(frame, "System.Type", method.GenericArguments.Select(argument => GetTypeObject(frame, argument.SubstituteGenericArguments(substitution))).ToArray());
      return Call(frame, "System.Reflection.MethodInfo", "MakeGenericMethod", methodBase, arguments);
    }

    public ICorValue GetFieldInfo(IStackFrame frame, FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var ownerType = (genericType ?? field.OwnerType).SubstituteGenericArguments(substitution);
      var module = OwnerModule(frame, ownerType, out var typeObject);
      // These flags together find a field declared on the type itself, whether it is static or
      // instance, public or not.
      const int declaredMembers = (int) (System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
      // For a constructed generic owner, the field is found by name on the constructed Type so
      // that it belongs to that instantiation. Otherwise it is resolved by token in the owner's
      // module.
      return ownerType is IMetadataClassType {Arguments.Length: > 0}
        ? Call(frame, "System.Type", "GetField", new[] {"System.String", "System.Reflection.BindingFlags"}, typeObject, String(frame, field.Field.Name),
          Enum(frame, "System.Reflection.BindingFlags", declaredMembers))
        : Call(frame, "System.Reflection.Module", "ResolveField", new[] {"System.Int32"}, module, Primitive(frame, (int) field.Field.Token.Value));
    }

    /// <summary>
    /// A value of the enum made in the debuggee without a constructor, its value field set to the number.
    /// </summary>
    private ICorValue Enum(IStackFrame frame, string enumTypeName, int value)
    {
      var context = frame.CorContext(Options);
      var enumType = Universe.GetReifiedType(context.AppDomain.GetID(), Universe.GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName(enumTypeName)));
      var enumClass = enumType.CorType.GetClass();
      // The enum object is created without a constructor, so its value field is set directly.
      var enumValue = mySession.NewObjectNoCtor(enumClass, context.Thread, Options).GetRealObject<ICorDebugObjectValue>(context);
      // Takes the first instance field, which for an enum is the field holding its number.
      var valueField = (JetFieldLite) enumType.MetadataType.GetFields().First(candidate => !candidate.IsStatic);
      HResultsEx.AssertSucceeded(enumValue.GetFieldValue(enumClass, valueField.Field.Token.Value, out var number), $"ICorDebugObjectValue.GetFieldValue({valueField.Name})");
      number.QIStrong<ICorDebugGenericValue>().SetValue(value);
      return SimpleCorValue.Create(enumValue);
    }

    /// <summary>
    /// Builds the FieldInfo as GetFieldInfo does and then reads its FieldHandle.
    /// </summary>
    public ICorValue GetFieldHandle(IStackFrame frame, FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) =>
      Call(frame, "System.Reflection.FieldInfo", "get_FieldHandle", GetFieldInfo(frame, field, genericType, substitution));

    public ICorValue GetMethodFunctionPointer(IStackFrame frame, string assemblyName, string typeName, int methodToken)
    {
      // The type is found by the name and assembly joined with a comma, and throwOnError is true.
      var typeObject = Call(frame, "System.Type", "GetType", new[] {"System.String", "System.Boolean"}, null, String(frame, $"{typeName}, {assemblyName}"), Primitive(frame, true));
      // The method is resolved by token in the type's module.
      var method = Call(frame, "System.Reflection.Module", "ResolveMethod", new[] {"System.Int32"}, Call(frame, "System.Type", "get_Module", typeObject), Primitive(frame, methodToken));
      // GetFunctionPointer is an instance method of the handle struct, which is passed as this.
      return Call(frame, "System.RuntimeMethodHandle", "GetFunctionPointer", Call(frame, "System.Reflection.MethodBase", "get_MethodHandle", method));
    }

    public ICorValue CreateDelegateForMethod(IStackFrame frame, MethodInstantiation targetMethod, IMetadataClassType delegateType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorValue target)
    {
      var method = GetMethodInfo(frame, targetMethod, null, substitution);
      var type = GetTypeObject(frame, delegateType.SubstituteGenericArguments(substitution));
      // A null reference target gives an unbound delegate through CreateDelegate(Type,
      // MethodInfo). Any other target, including a value that is not a reference, is bound through
      // the overload taking an object.
      return target.Value.QI<ICorDebugReferenceValue>() is { } reference && reference.IsNull()
        ? Call(frame, "System.Delegate", "CreateDelegate", new[] {"System.Type", "System.Reflection.MethodInfo"}, null, type, method)
        : Call(frame, "System.Delegate", "CreateDelegate", new[] {"System.Type", "System.Object", "System.Reflection.MethodInfo"}, null, type, target, method);
    }

    /// <summary>
    /// A by-ref to a place of the debuggee holding the type's default value: the first element of a new one-element array, as the runtime's
    /// MemoryMarshal.GetArrayDataReference gives it.
    /// </summary>
    public ICorValue GetDefaultByRef(IStackFrame frame, IMetadataTypeLite type)
    {
      var context = frame.CorContext(Options);
      // A fresh one-element array of the type; its element starts out as the type's default value.
      var array = SimpleCorValue.Create(mySession.NewParametrizedArray(context, CorMetadataUtil.ConstructCorType(type.Metadata(), context), 1));
      var marshal = Universe.GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName("System.Runtime.InteropServices.MemoryMarshal"));
      // Picks the generic overload by name and passes the type as its single method type argument,
      // so it returns a ref to element 0.
      var dataReference = marshal.GetMethods().First(method => method.Name == "GetArrayDataReference" && method.IsGenericMethod);
      return Universe.Invocator.CallMethod(frame, Options, marshal, dataReference, new[] {type}, null, array);
    }
  }
}

namespace Mono.Debugging.Win32.TypeSystem
{
  /// <summary>
  /// A type of the debuggee as the runtime gives it.
  /// </summary>
  public class CorReifiedType : IReifiedType<ICorValue>
  {
    public CorReifiedType(ICorDebugType corType, IMetadataTypeLite metadataType)
    {
      CorType = corType;
      MetadataType = metadataType;
    }

    public ICorDebugType CorType { get; }
    public IMetadataTypeLite MetadataType { get; }

    /// <summary>
    /// The base is reported only when GetBase succeeds and gives a type. Its metadata is paired
    /// from MetadataType.BaseType.
    /// </summary>
    public IReifiedType Base => CorType.GetBase(out var baseType) == 0 && baseType != null ? new CorReifiedType(baseType, MetadataType.BaseType) : null;

    private static CorDebuggerSession Session(IStackFrame frame) => (CorDebuggerSession) frame.DebuggerSession;

    public IEnumerable<IValueReference> GetStaticProperties(IStackFrame frame, Func<IMetadataPropertyLite, bool> filter)
    {
      var session = Session(frame);
      var invocator = session.Components.Resolve<IMetadataLiteInvocator<ICorValue>>();
      // Only static getters without parameters pass, so static indexers are left out. The filter
      // runs after that check.
      return MetadataType.GetProperties().Where(property => property.Getter is {IsStatic: true} && property.Getter.Parameters.Length == 0 && filter(property))
        .Select(property => new StaticMemberReference(frame, session.Components.Resolve<IValueRoleFactory<ICorValue>>(), property,
          options => invocator.CallMethod(frame, options, MetadataType, property.Getter, new IMetadataTypeLite[0], null)));
    }

    /// <summary>
    /// The static fields, read after the class constructor has run.
    /// </summary>
    public IEnumerable<IValueReference> GetStaticFields(IStackFrame frame, Func<IMetadataFieldLite, bool> filter)
    {
      var session = Session(frame);
      return MetadataType.GetFields().Where(field => field.IsStatic && filter(field))
        .Select(field => new StaticMemberReference(frame, session.Components.Resolve<IValueRoleFactory<ICorValue>>(), field, options =>
        {
          ((CorTypeUniverse) session.TypeUniverse).RunClassInitializer(this, frame, options);
          // The frame is passed because thread-static and context-static fields depend on it.
          HResultsEx.AssertSucceeded(CorType.GetStaticFieldValue(((JetFieldLite) field).Field.Token.Value, frame.CorFrame(), out var value), $"ICorDebugType.GetStaticFieldValue({field.Name})");
          return SimpleCorValue.Create(value);
        }));
    }

    /// <summary>
    /// The lite type must be a JetMetadataTypeLite so that its full metadata can be reached.
    /// </summary>
    public ICorValue GetTypeObject(IStackFrame frame, IValueFetchOptions options) => Session(frame).DebuggingHelper.GetTypeObject(frame, ((JetMetadataTypeLite) MetadataType).MetadataType);

    public override string ToString() => MetadataType.FullName;

    private class StaticMemberReference : ValueReferenceBase<ICorValue>, IMetadataEntityValueReference
    {
      /// <summary>
      /// Runs on every GetValue; nothing is cached.
      /// </summary>
      private readonly Func<IValueFetchOptions, ICorValue> myRead;

      public StaticMemberReference(IStackFrame frame, IValueRoleFactory<ICorValue> roleFactory, IMetadataEntityLite member, Func<IValueFetchOptions, ICorValue> read) : base(frame, roleFactory)
      {
        Entity = member;
        myRead = read;
      }

      public IMetadataEntityLite Entity { get; }
      public override string DefaultName => Entity.Name;
      public override ICorValue GetValue(IValueFetchOptions options) => myRead(options);
    }
  }

  /// <summary>
  /// The types of the debuggee's app domains.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTypeUniverse : ITypeUniverse, IKnownTypesServices<ICorValue>
  {
    private readonly CorDebuggerSession mySession;
    /// <summary>
    /// Records the types whose class constructor this universe has run. It is only touched under
    /// its own lock.
    /// </summary>
    private readonly HashSet<ICorDebugType> myInitialized = new HashSet<ICorDebugType>();

    public CorTypeUniverse(CorDebuggerSession session)
    {
      mySession = session;
    }

    /// <summary>
    /// These are resolved from the container on every access.
    /// </summary>
    public IValueFactory<ICorValue> ValueFactory => mySession.Components.Resolve<IValueFactory<ICorValue>>();
    public IValueRoleFactory<ICorValue> RoleFactory => mySession.Components.Resolve<IValueRoleFactory<ICorValue>>();
    public IMetadataLiteInvocator<ICorValue> Invocator => mySession.Components.Resolve<IMetadataLiteInvocator<ICorValue>>();

    private IMetadataTypeLite Lite(ICorDebugType type) => CorMetadataUtil.GetMetadataType(type, mySession).ToLite();

    /// <summary>
    /// The type of the name among the modules of the frame's app domain, of the named assembly where the name gives one.
    /// </summary>
    public IMetadataTypeLite GetTypeByAssemblyQualifiedName(IStackFrame frame, IMetadataClassType typeName) =>
      FindClass(frame.CorFrame().GetFunction().GetModule().GetAssembly().GetAppDomain(), typeName.FullyQualifiedName, typeName.Type.DeclaringAssemblyName?.Name) is { } corClass
        ? CorMetadataUtil.GetMetadataType(corClass, mySession).ToLite()
        : null;

    /// <summary>
    /// Metadata is looked up from the type itself, with no app domain needed.
    /// </summary>
    public CorReifiedType GetReifiedType(ICorDebugType type) => new CorReifiedType(type, Lite(type));

    /// <summary>
    /// The debuggee's type of a lite type in the app domain of the id; null where the domain does not define it.
    /// </summary>
    [CanBeNull]
    public CorReifiedType GetReifiedType(ulong appDomainId, IMetadataTypeLite type)
    {
      // The domain is looked up by id in the current process. No process or no matching domain
      // gives null.
      var appDomain = mySession.CorProcess?.EnumerateAppDomains().FirstOrDefault(domain => domain.GetID() == appDomainId);
      // The lite type must be a JetMetadataTypeLite, or the cast throws.
      var corType = appDomain == null ? null : ConstructCorType(appDomain, ((JetMetadataTypeLite) type).MetadataType);
      return corType == null ? null : new CorReifiedType(corType, type);
    }

    /// <summary>
    /// Runs the type's class constructor in the debuggee, once, through the runtime's own helper, which runs it only where it has not run yet.
    /// </summary>
    public void RunClassInitializer(CorReifiedType type, IStackFrame frame, IValueFetchOptions options)
    {
      // A type without a static constructor needs no debuggee call.
      if (type.MetadataType.GetMethods().All(method => !(method.IsConstructor && method.IsStatic)))
        return;
      // The lock covers only the set. The debuggee call runs outside it and relies on
      // RunClassConstructor skipping a constructor that has already run.
      lock (myInitialized)
        if (myInitialized.Contains(type.CorType))
          return;
      var typeObject = type.GetTypeObject(frame, options);
      // Type, then its TypeHandle, then the public RuntimeHelpers.RunClassConstructor called
      // statically with that handle.
      var handle = Call(frame, options, "System.Type", "get_TypeHandle", typeObject);
      Call(frame, options, "System.Runtime.CompilerServices.RuntimeHelpers", method => method.Name == "RunClassConstructor" && method.IsPublic, null, handle);
      // The type is recorded only after the call returns, so a call that throws is tried again on
      // the next read.
      lock (myInitialized)
        myInitialized.Add(type.CorType);
    }

    /// <summary>
    /// Calls a method of a type of the runtime library in the debuggee: the one of the name that takes as many arguments.
    /// </summary>
    internal ICorValue Call(IStackFrame frame, IValueFetchOptions options, string typeName, string methodName, [CanBeNull] ICorValue thisObject, params ICorValue[] arguments) =>
      Call(frame, options, typeName, method => method.Name == methodName && method.Parameters.Length == arguments.Length, thisObject, arguments);

    internal ICorValue Call(IStackFrame frame, IValueFetchOptions options, string typeName, Func<IMetadataMethodLite, bool> selector, [CanBeNull] ICorValue thisObject, params ICorValue[] arguments)
    {
      // The type is searched in the app domain of the frame's function.
      var type = GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName(typeName)) ?? throw new EvaluatorException($"The debuggee has no type {typeName}");
      // Only methods that are static exactly when no this object is given are considered. The
      // first match for the selector wins, and no type arguments are passed.
      var method = type.GetMethods().FirstOrDefault(candidate => candidate.IsStatic == (thisObject == null) && selector(candidate))
                   ?? throw new MissingMethodException(typeName, "a method chosen");
      return Invocator.CallMethod(frame, options, type, method, new IMetadataTypeLite[0], thisObject, arguments);
    }

    /// <summary>
    /// Known types are resolved by name in the frame's app domain and reified in that domain. A
    /// name that is not found gives null.
    /// </summary>
    public IDomainKnownTypes<ICorValue> GetDomainKnownTypes(IStackFrame frame) => new DomainKnownTypes<ICorValue>(this, name =>
      GetTypeByAssemblyQualifiedName(frame, (IMetadataClassType) TypeNamesUtil.ParseTypeName(name)) is { } type ? GetReifiedType(frame.CorFrame().GetFunction().GetModule().GetAssembly().GetAppDomain().GetID(), type) : null);

    [CanBeNull]
    private ICorDebugClass FindClass(ICorDebugAppDomain appDomain, string fullyQualifiedName, [CanBeNull] string assemblyName, Guid mvid = default)
    {
      // Searches each module of each assembly in enumeration order, and the first module that
      // defines the type wins.
      foreach (var module in appDomain.EnumerateAssemblies().SelectMany(assembly => assembly.EnumerateModules()))
      {
        // An empty MVID, the default, allows any module.
        if (mvid != Guid.Empty && module.GetMvid() != mvid)
          continue;
        var metadata = mySession.GetMetadataForModule(module);
        // The MVID check keeps only a type that this module itself defines, not one it merely
        // refers to. An assembly name, when given, must match too.
        if (metadata?.GetTypeFromQualifiedName(fullyQualifiedName, false) is IMetadataClassType classType && classType.Type.Assembly?.Mvid == module.GetMvid() &&
            (assemblyName == null || classType.Type.Assembly.AssemblyName?.Name == assemblyName))
        {
          HResultsEx.AssertSucceeded(module.GetClassFromToken(classType.Token.Value, out var corClass), $"ICorDebugModule.GetClassFromToken({fullyQualifiedName})");
          return corClass;
        }
      }
      return null;
    }

    [CanBeNull]
    private ICorDebugType ConstructCorType(ICorDebugAppDomain appDomain, IMetadataType type)
    {
      switch (type)
      {
        case IMetadataArrayType array:
          // Rank 1 is a vector (SZARRAY). Higher ranks are ARRAY with the rank stated.
          return ArrayOrPointer(appDomain, array.Rank == 1 ? CorElementType.ELEMENT_TYPE_SZARRAY : CorElementType.ELEMENT_TYPE_ARRAY, (uint) array.Rank, array.ElementType);
        case IMetadataPointerType pointer:
          // Pointers and by-refs carry rank 0.
          return ArrayOrPointer(appDomain, CorElementType.ELEMENT_TYPE_PTR, 0, pointer.Type);
        case IMetadataReferenceType reference:
          return ArrayOrPointer(appDomain, CorElementType.ELEMENT_TYPE_BYREF, 0, reference.Type);
        case IMetadataClassType classType:
          // A known assembly MVID restricts the search to that module; otherwise any module will
          // do.
          var corClass = FindClass(appDomain, classType.FullyQualifiedName, null, classType.Type.Assembly?.Mvid ?? Guid.Empty);
          var arguments = classType.Arguments.Select(argument => ConstructCorType(appDomain, argument)).ToArray();
          // Any argument that cannot be built makes the whole type unavailable. Dictionary<string,
          // Foo> gives null when Foo is not found.
          if (corClass == null || arguments.Contains(null))
            return null;
          HResultsEx.AssertSucceeded(corClass.GetParameterizedType(classType.IsValueType() ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS, arguments, out var corType),
            $"ICorDebugClass.GetParameterizedType({classType.FullName})");
          return corType;
        default:
          // Any other kind of metadata type is not built.
          return null;
      }
    }

    [CanBeNull]
    private ICorDebugType ArrayOrPointer(ICorDebugAppDomain appDomain, CorElementType elementType, uint rank, IMetadataType argument)
    {
      // The element or target type is built first, and a failure there gives null.
      var corArgument = ConstructCorType(appDomain, argument);
      if (corArgument == null)
        return null;
      HResultsEx.AssertSucceeded(appDomain.QIStrong<ICorDebugAppDomain2>().GetArrayOrPointerType(elementType, rank, corArgument, out var type), "ICorDebugAppDomain2.GetArrayOrPointerType");
      return type;
    }
  }
}
