/*
 * Gives the IL interpreter access to values in one paused managed stack frame through the CLR
 * debugging API (ICorDebug). It reads and writes locals, arguments, fields and array elements. It
 * creates primitive values, strings, arrays and nulls, converts between primitive and enum
 * representations, invokes methods in the debuggee and keeps synthetic variables. The constructor
 * captures the frame, its session, an evaluation context, an ICorDebugEval on the frame's thread,
 * and the frame's type parameters split into class and method generic arguments. Most operations
 * that need a runtime type go through ConstructTypeForceLoadAssembly, which can load a generated
 * assembly into the debuggee when the type cannot be built. Method calls go through DoCallMethod,
 * which shapes arguments with PrepareArguments and ConvertIfNeeded before handing a call object to
 * the session's RuntimeInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.SyntheticVariable;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Evaluation.RuntimeHandlesManager;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  /// <summary>
  /// Binds the interpreter's value operations to ICorDebugValue. An instance serves a single stack
  /// frame and reuses that frame's evaluation context, eval object and generic arguments for every
  /// call.
  /// </summary>
  internal class CorInterpreterContext : InterpreterContextBase<ICorDebugValue>
  {
    /// <summary>
    /// The frame whose IL frame, thread, chain and app domain every value operation resolves
    /// against.
    /// </summary>
    [NotNull] private readonly IStackFrame myStackFrame;
    [NotNull] protected CorDebuggerSession Session { get; }
    /// <summary>
    /// Eval object created on the frame's thread in the constructor. It creates untyped primitive
    /// and null values and is the route to the thread, process and app domain.
    /// </summary>
    [NotNull] private readonly ICorDebugEval myEval;
    /// <summary>
    /// Assembly image that the type-construction fallback loads into the debuggee. When it is null,
    /// a type that cannot be constructed raises an internal error instead.
    /// </summary>
    [CanBeNull] private readonly byte[] myGeneratedAssembly;
    /// <summary>
    /// Source of named user objects read by GetUserObject.
    /// </summary>
    [NotNull] private readonly IUserObjects<ICorValue> myUserObjects;
    /// <summary>
    /// Store behind the synthetic-variable create, set and get methods, and behind saved evaluation
    /// results.
    /// </summary>
    [NotNull] private readonly SyntheticVariableManager<ICorValue> mySyntheticVariableManager;

    /// <summary>
    /// Resolved again on every access by querying the stored frame's Cor frame for
    /// ICorDebugILFrame, so each local or argument read uses the interface at that moment.
    /// </summary>
    [NotNull] private ICorDebugILFrame Frame =>
      myStackFrame.CorFrame().QIStrong<ICorDebugILFrame>();

    /// <summary>
    /// Runtime types of the frame's class type parameters, in declaration order. They are passed to
    /// CorMetadataUtil whenever a metadata type is turned into an ICorDebugType.
    /// </summary>
    [NotNull] private readonly ICorDebugType[] myGenericTypeArguments;
    /// <summary>
    /// Runtime types of the frame's method type parameters, which follow the class ones in the
    /// frame's parameter list.
    /// </summary>
    [NotNull] private readonly ICorDebugType[] myGenericMethodArguments;

    /// <summary>
    /// Metadata form of myGenericTypeArguments, returned unchanged by GetFrameGenericTypeArguments.
    /// </summary>
    [NotNull] private readonly IMetadataType[] myMetadataGenericTypeArguments;
    /// <summary>
    /// Metadata form of myGenericMethodArguments, returned unchanged by
    /// GetFrameGenericMethodArguments.
    /// </summary>
    [NotNull] private readonly IMetadataType[] myMetadataGenericMethodArguments;

    /// <summary>
    /// Evaluation context built from the session's evaluation options with the caller's fetch
    /// options applied. It is passed to nearly every value helper and to RuntimeInvoke.
    /// </summary>
    [NotNull] private readonly CorEvaluationContext myEvaluationContext;

    /// <summary>
    /// Creates the runtime handles manager handed to the base constructor, with a logger of its
    /// own.
    /// </summary>
    [NotNull]
    public static CorRuntimeHandlesManager CreateCorRuntimeHandlesManager(IStackFrame stackFrame) =>
      new CorRuntimeHandlesManager(Logger.GetLogger<CorRuntimeHandlesManager>());
    
    /// <summary>
    /// Numeric converter that ConvertIfNeeded uses to change a primitive to another element type.
    /// </summary>
    private readonly ClrArithmetic myClrArithmetic = new ClrArithmetic();

    /// <summary>
    /// The order of steps matters: Session must be set before the evaluation context is created,
    /// because that creation reads Session.EvaluationOptions. A frame method without metadata makes
    /// construction fail.
    /// </summary>
    public CorInterpreterContext(IStackFrame stackFrame, IValueFetchOptions options, IClrArithmetic clrArithmetic, [CanBeNull] byte[] generatedAssembly, MetadataLoader metadataLoader, IUserObjects<ICorValue> userObjects,
      SyntheticVariableManager<ICorValue> syntheticVariableManager)
      : base(stackFrame, options, clrArithmetic, metadataLoader,CreateCorRuntimeHandlesManager(stackFrame))
    {
      myStackFrame = stackFrame;
      Session = (CorDebuggerSession) stackFrame.DebuggerSession;
      myEvaluationContext = (CorEvaluationContext) ((IStackFrameInternal) stackFrame).CreateEvaluationContext(Session.EvaluationOptions.Apply(options));
      // The eval is obtained through the frame's chain and thread, so values it creates belong to
      // the thread that owns the frame.
      myEval = myStackFrame.CorFrame().GetChain().GetThread().CreateEval();
      
      myGeneratedAssembly = generatedAssembly;
      myUserObjects = userObjects;

      var corILFrame = myStackFrame.CorILFrame();
      var corILFunction = corILFrame.GetFunction();
      // The enumerated list holds the class type parameters first, then the method ones. For
      // Bar<A,B>.Foo<T> it is [A, B, T].
      var typeArgsList = corILFrame.GetTypeParamEnumWithSkip();
      var methodInfo = CorMetadataUtil.GetMethodInfo(corILFunction, Session);
      // Without method metadata the split point between class and method type parameters cannot be
      // known, so construction stops here.
      if (methodInfo == null)
      {
        throw InterpreterErrors.VerificationError("Failed to locate metadata of current frame method");
      }

      // The owner type's parameter count is the split point. In the Bar<A,B>.Foo<T> example it is
      // 2, giving class arguments [A, B] and method arguments [T].
      var numTypeArgs = methodInfo.OwnerType.Type.TypeParameters.Length;
      myGenericTypeArguments = typeArgsList.Take(numTypeArgs).ToArray();
      myGenericMethodArguments = typeArgsList.Skip(numTypeArgs).ToArray();

      // Each runtime type argument is mapped back to metadata once here, so the getters below need
      // no further debugger calls.
      myMetadataGenericTypeArguments = myGenericTypeArguments
        .Select(type => CorMetadataUtil.GetMetadataType(type, Session))
        .ToArray();
      myMetadataGenericMethodArguments = myGenericMethodArguments
        .Select(type => CorMetadataUtil.GetMetadataType(type, Session))
        .ToArray();

      mySyntheticVariableManager = syntheticVariableManager;
    }

    /// <summary>
    /// Reads the value's address in the debuggee. A failed GetAddress is asserted rather than
    /// turned into an interpreter error.
    /// </summary>
    private long AddressOfValue(ICorDebugValue value)
    {
      ulong address;
      HResultsEx.AssertSucceeded(value.GetAddress(out address), "localVariable.GetAddress()");
      return (long) address;
    }

    //NOTE: This code should be only used for types that are known for sure are in target path
    private ICorDebugType ConstructTypeForceLoadAssembly(IMetadataType metadataType)
    {
      return CorMetadataUtil.ConstructCorType(metadataType, myGenericTypeArguments, myGenericMethodArguments, myEvaluationContext, type =>
      {
        if (myGeneratedAssembly == null)
        {
          throw InterpreterErrors.InternalError($"Failed to load type '{type}'");
        }

        // Loading the assembly goes through the debugging helper in the target, so the invoke
        // permission from the options is checked first.
        AssertTargetInvokeAllowed();

        var adapter = myEvaluationContext.Session.Adapter;
        var helper = adapter.Session.DebuggingHelper;
        helper.LoadAssembly(StackFrame, myGeneratedAssembly, null);
      });
    }

    /// <summary>
    /// Asks the debugging helper for the class's type object and discards the result. It is used
    /// only as the retry step when a field read reports the class as not loaded.
    /// </summary>
    private void ForceLoadType(IMetadataClassType classType)
    {
      var helper = myEvaluationContext.Session.DebuggingHelper;
      helper.GetTypeObject(StackFrame, classType);
    }

    public override IMetadataType[] GetFrameGenericTypeArguments() => myMetadataGenericTypeArguments;

    public override IMetadataType[] GetFrameGenericMethodArguments() => myMetadataGenericMethodArguments;

    [NotNull]
    public override ICorDebugValue GetLocal(int index)
    {
      // A local the runtime cannot provide, such as one that is not available at the current IL
      // offset, becomes an interpreter error for that index. Any other failure HRESULT is
      // asserted.
      var hresult = Frame.GetLocalVariable(index, out var localVariable);
      if (hresult == CorDebuggerConstants.CORDBG_E_IL_VAR_NOT_AVAILABLE)
      {
        throw InterpreterErrors.LocalVariableAccessError(index);
      }
      HResultsEx.AssertSucceeded(hresult, "myFrame.GetLocalVariable()");
      return localVariable;
    }

    /// <summary>
    /// When both the incoming value and the local are byrefs, the local is repointed to the address
    /// the incoming byref holds, so it aliases the same location. Otherwise the incoming value's
    /// contents are copied into the local's storage.
    /// </summary>
    public override void SetLocal(int index, ICorDebugValue value)
    {
      var localVariable = GetLocal(index);
      if (value.Type() == CorElementType.ELEMENT_TYPE_BYREF && localVariable.Type() == CorElementType.ELEMENT_TYPE_BYREF)
      {
        var valByRef = value.QIStrong<ICorDebugReferenceValue>();
        valByRef.GetValue(out var toSetAddr).AssertSucceeded("");
        localVariable.QIStrong<ICorDebugReferenceValue>().SetByRefTo(toSetAddr, myEvaluationContext.Session.CorProcess);
      }
      else
      {
        value.CopyTo(localVariable, true);
      }
    }

    /// <summary>
    /// Makes a byref local refer to the storage of the given value. A local that is not BYREF
    /// raises an internal error before anything is written.
    /// </summary>
    public override void SetByRefLocalPointerToValue(int index, ICorDebugValue value)
    {
      var localVariable = GetLocal(index);
      if (localVariable.Type() != CorElementType.ELEMENT_TYPE_BYREF)
      {
        throw InterpreterErrors.InternalError($"The local variable {index} is not BYREF");
      }

      // The new target is the value's own address, not the contents of that address.
      var newAddress = value.GetAddress();
      localVariable.SetByRefTo(newAddress, myEvaluationContext.Session.CorProcess);
    }

    /// <summary>
    /// Returns the address from AddressOfValue, converted to long.
    /// </summary>
    public override long GetValueAddress(ICorDebugValue value)
    {
      return AddressOfValue(value);
    }

    public override ICorDebugValue GetArgument(int index)
    {
      // Same pattern as GetLocal: an unavailable argument becomes an interpreter error for its
      // index, and other failures are asserted.
      var hresult = Frame.GetArgument(index, out var argument);
      if (hresult == CorDebuggerConstants.CORDBG_E_IL_VAR_NOT_AVAILABLE)
      {
        throw InterpreterErrors.ArgumentAccessError(index);
      }
      
      HResultsEx.AssertSucceeded(hresult, "myFrame.GetArgument((uint) index, out argument)");
      return argument;
    }

    /// <summary>
    /// Writes by copying the new value into the storage of the argument fetched from the frame.
    /// </summary>
    public override void SetArgument(int index, ICorDebugValue value)
    {
      var argument = GetArgument(index);
      value.CopyTo(argument, true);
    }

    /// <summary>
    /// Creates an untyped null reference through the eval using ELEMENT_TYPE_CLASS with no class.
    /// The typed overload below is used when a declared type is known.
    /// </summary>
    public override ICorDebugValue CreateNullReference()
    {
      myEval.CreateValue(CorElementType.ELEMENT_TYPE_CLASS, null, out var value).AssertSucceeded("myEval.CreateValue(CorElementType.ELEMENT_TYPE_OBJECT, null, out value)");
      return value;
    }

    public override ICorDebugValue CreateStringValue(string value)
    {
      // The string object is allocated in the debuggee through the session, not on the debugger
      // side.
      return myEvaluationContext.Session.NewString(myEvaluationContext, value);
    }

    /// <summary>
    /// Unwraps the value down to its ICorDebugStringValue first, so a reference or handle to a
    /// string also works. The characters are then read through LpwstrHelper's buffer protocol.
    /// </summary>
    public override string AsString(ICorDebugValue value)
    {
      var str = CorValueUtil.GetRealObject<ICorDebugStringValue>(value, myEvaluationContext, false);
      return LpwstrHelper.GetString(str.GetString, "LpwstrHelper.GetString failed", true);
    }

    /// <summary>
    /// References report whether they are null, and generic values report whether all their bytes
    /// are zero. Any other kind of value, such as an array or object value reached directly, throws
    /// an invalid-state error naming its exact type.
    /// </summary>
    public override bool IsZeroOrNull(ICorDebugValue value)
    {
      var refVal = value.QI<ICorDebugReferenceValue>();
      if (refVal != null)
      {
        return refVal.IsNull();
      }

      var val = value.QI<ICorDebugGenericValue>();
      if (val != null)
      {
        return val.IsZeros();
      }

      throw InterpreterErrors.InvalidStateError($"Unexpected type if value {value.GetExactType()}");
    }

    /// <summary>
    /// Writes a null address into references or zeros into generic values. It returns true in every
    /// case, including when the value is neither kind and nothing is written.
    /// </summary>
    public override bool TryFillZeros(ICorDebugValue value)
    {
      var refVal = value.QI<ICorDebugReferenceValue>();
      if (refVal != null)
      {
        refVal.SetValue(0).AssertSucceeded("referenceValue.SetValue(0)");
      }
      else
      {
        var val = value.QI<ICorDebugGenericValue>();
        val?.FillZeros();
      }

      return true;
    }

    /// <summary>
    /// Unlike IsZeroOrNull, this accepts only references and raises a verification error for
    /// anything else.
    /// </summary>
    public override bool IsNull(ICorDebugValue value)
    {
      var refVal = value.QI<ICorDebugReferenceValue>();
      if (refVal != null)
      {
        return refVal.IsNull();
      }

      throw InterpreterErrors.VerificationError("Value is not a reference");
    }

    /// <summary>
    /// Creates a null of a specific runtime type using ICorDebugEval2.CreateValueForType. Array
    /// types are handled by recursing on the array's base type with an empty substitution.
    /// </summary>
    public override ICorDebugValue CreateNullReference(IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var metadataType = type as IMetadataArrayType;
      if (metadataType != null)
      {
        var baseType = metadataType.GetBaseType();
        return CreateNullReference(baseType, new Dictionary<IMetadataTypeParameter, IMetadataType>());
      }

      // The generic arguments are substituted before the runtime type is built, and the type may
      // trigger the generated-assembly load.
      var corType = ConstructTypeForceLoadAssembly(type.SubstituteGenericArguments(substitution));
      myEval.QIStrong<ICorDebugEval2>().CreateValueForType(corType, out var value)
        .AssertSucceeded("Could not create a NULL value for Type.");
      return value;
    }

    /// <summary>
    /// Creates a fresh value of the element type, then overwrites its bytes from process memory at
    /// the address, so the size read matches that element type. A failed read becomes a
    /// MemoryReadError carrying the address, so the assertion after it only sees success.
    /// </summary>
    public override ICorDebugValue CopyValueFromMemory(long address, ElementType elementType)
    {
      var process = myEval.GetThread().GetProcess();
      myEval.CreateValue((CorElementType) elementType, null, out var value)
        .AssertSucceeded("myEval.CreateValue((CorElementType) elementType, null, out var value)");

      var genericValue = CorValueUtil.GetRealObject<ICorDebugGenericValue>(value, myEvaluationContext);
      var hresult = genericValue.ReadFromMemory(process, address);
      if (hresult.FAILED())
      {
        throw InterpreterErrors.MemoryReadError(address);
      }
      hresult.AssertSucceeded("process.ReadMemory()");
      return value;
    }

    /// <summary>
    /// Allocates an instance of the substituted type without running a constructor, then fills its
    /// unwrapped generic value from memory. The number of bytes read is set by that value's type.
    /// </summary>
    public override ICorDebugValue CopyValueFromMemory(long address, IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var corType = ConstructTypeForceLoadAssembly(metadataType.SubstituteGenericArguments(substitution));
      var corValue = NewObjectNoConstructor(corType);
      var genericValue = CorValueUtil.GetRealObject<ICorDebugGenericValue>(corValue, myEvaluationContext);
      var hresult = genericValue.ReadFromMemory(myEval.GetThread().GetProcess(), address);
      if (hresult.FAILED())
      {
        throw InterpreterErrors.MemoryReadError(address);
      }
      hresult.AssertSucceeded("process.ReadMemory()");
      return corValue;
    }

    public override bool IsReferenceValue(ICorDebugValue value)
    {
      return value.Is<ICorDebugReferenceValue>();
    }

    /// <summary>
    /// Returns the heap address a reference points to. A value that is not a reference raises an
    /// internal error.
    /// </summary>
    public override ulong GetReferenceAddress(ICorDebugValue referenceValue)
    {
      var corReferenceValue = referenceValue.QI<ICorDebugReferenceValue>();
      if (corReferenceValue != null)
      {
        corReferenceValue.GetValue(out var heapAddress).AssertSucceeded(nameof(corReferenceValue) + "." + nameof(corReferenceValue.GetValue) + "(&address)");
        return heapAddress;
      }
      else
      {
        throw InterpreterErrors.InternalError("The value is not a reference");
      }
    }

    /// <summary>
    /// Managed objects cannot be rebuilt from a raw address in this context, so this always throws.
    /// </summary>
    public override ICorDebugValue GetReferenceFromAddress(long address)
    {
      throw InterpreterErrors.InvalidStateError("Accessing a managed object by address is not supported");
    }

    /// <summary>
    /// Writing raw memory is not offered by this context. This method and the two below always
    /// throw NotImplemented.
    /// </summary>
    public override void CopyValueToMemory(long address, ICorDebugValue value, ElementType elementType)
    {
      throw InterpreterErrors.NotImplemented("Direct write operations into memory are not supported");
    }

    public override void CopyValueToMemory(long address, ICorDebugValue value, IMetadataType metadataType,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      throw InterpreterErrors.NotImplemented("Direct write operations into memory are not supported");
    }

    public override void WriteReferenceAddressToMemory(long address, ICorDebugValue value)
    {
      throw InterpreterErrors.NotImplemented("Direct write operations into memory are not supported");
    }

    /// <summary>
    /// Constructors are dispatched through DoCallMethod with no method generic arguments.
    /// IsConstructor sends them down the path that expects no 'this', and IsCtorCall picks the call
    /// object that allocates the instance.
    /// </summary>
    public override ICorDebugValue NewObject(MethodSpecification ctor, IDictionary<IMetadataTypeParameter, IMetadataType> substitution,
      ICorDebugValue[] args)
    {
      return DoCallMethod(ctor, substitution, EmptyArray<IMetadataType>.Instance, args);
    }

    /// <summary>
    /// Reads an instance field through the unwrapped object value, using the class built from the
    /// substituted owner type and the field token. If the runtime reports the class as not loaded,
    /// E_FAIL or a static variable as unavailable, the type is force-loaded, the object is resolved
    /// again from objRef, and the read is retried once.
    /// </summary>
    public override ICorDebugValue GetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue objRef)
    {
      var value = objRef.GetRealObject(myEvaluationContext);
      var objectValue = value.QI<ICorDebugObjectValue>();
      if (objectValue != null)
      {
        var metadataType = fieldSpecification.OwnerType.SubstituteGenericArguments(substitution);
        var corType = ConstructTypeForceLoadAssembly(metadataType);
        var corDebugClass = CorMetadataUtil.GetCorTypeClass(corType, myEvaluationContext.Session, myEvaluationContext.AppDomain);
        var hresult = objectValue.GetFieldValue(corDebugClass, fieldSpecification.Field.Token.Value, out var fieldValue);
        if (hresult.IsOneOfHResults(HResults.CORDBG_E_CLASS_NOT_LOADED, HResults.E_FAIL, HResults.CORDBG_E_STATIC_VAR_NOT_AVAILABLE))
        {
          ForceLoadType(metadataType);
          objectValue = objRef.GetRealObject<ICorDebugObjectValue>(myEvaluationContext);
          hresult = objectValue.GetFieldValue(corDebugClass, fieldSpecification.Field.Token.Value, out fieldValue);
        }
        // A failure left after the retry becomes an InvalidStateError, so the assertion that
        // follows only sees success.
        hresult.ThrowIfFailed("Failed to read field", InterpreterErrors.InvalidStateError);

        hresult.AssertSucceeded("objectValue.GetFieldValue(corDebugClass, fieldSpecification.Field.Token.Value, out var fieldValue)");
        return fieldValue;
      }
      throw InterpreterErrors.VerificationError("objRef is not object value");
    }

    /// <summary>
    /// Writes by copying the new value into the field value that GetFieldValue returns, so it
    /// shares that method's retry and error behaviour.
    /// </summary>
    public override void SetFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue objRef, ICorDebugValue valueToSet)
    {
      var corField = GetFieldValue(fieldSpecification, substitution, objRef);
      valueToSet.CopyTo(corField, true);
    }

    /// <summary>
    /// Runs the class initializer of the reified type before reading, so a static constructor's
    /// effects are visible in the value. Failures are retried after a forced type load, as in
    /// GetFieldValue.
    /// </summary>
    public override ICorDebugValue GetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var metadataType = fieldSpecification.OwnerType.SubstituteGenericArguments(substitution);
      var corType = ConstructTypeForceLoadAssembly(metadataType);
      var typeUniverse = (CorTypeUniverse) Session.TypeUniverse;
      var reifiedType = typeUniverse.GetReifiedType(corType);
      typeUniverse.RunClassInitializer(reifiedType, myStackFrame, Options);
      var hresult = corType.GetStaticFieldValue(fieldSpecification.Field.Token.Value, Frame, out var staticFieldValue);
      if (hresult.IsOneOfHResults(HResults.CORDBG_E_CLASS_NOT_LOADED, HResults.E_FAIL, HResults.CORDBG_E_STATIC_VAR_NOT_AVAILABLE))
      {
        ForceLoadType(metadataType);
        hresult = corType.GetStaticFieldValue(fieldSpecification.Field.Token.Value, Frame, out staticFieldValue);
      }
      hresult.ThrowIfFailed("Failed to read static field", InterpreterErrors.InvalidStateError);

      hresult.AssertSucceeded("corDebugClass.GetStaticFieldValue(fieldSpecification.Field.Token.Value, myFrame, out staticFieldValue)");
      return staticFieldValue;
    }

    /// <summary>
    /// Writes by copying into the static field value obtained through GetStaticFieldValue, so the
    /// class initializer also runs before a write.
    /// </summary>
    public override void SetStaticFieldValue(FieldSpecification fieldSpecification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue valueToSet)
    {
      var corField = GetStaticFieldValue(fieldSpecification, substitution);
      valueToSet.CopyTo(corField, true);
    }

    /// <summary>
    /// Chooses one of three ways to build a one-dimensional array. Element types BOOLEAN through R8
    /// use the session's primitive NewArray. Class, array, string and object element types use a
    /// parametrized array of the constructed element type. Anything else, such as a user struct or
    /// a native int, calls Array.CreateInstance in the debuggee with a Type object and the size.
    /// </summary>
    public override ICorDebugValue NewSzArray(IMetadataType elementType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, int size)
    {
      elementType = elementType.SubstituteGenericArguments(substitution);
      var corElementType = GetElementType(elementType);
      // For example, int[] maps to I4, which falls in this range, while string[] reaches the
      // STRING case of the switch below.
      if (corElementType >= CorElementType.ELEMENT_TYPE_BOOLEAN && corElementType <= CorElementType.ELEMENT_TYPE_R8)
        return myEvaluationContext.Session.NewArray(myEvaluationContext, corElementType, null, size);
      switch (corElementType)
      {
        case CorElementType.ELEMENT_TYPE_CLASS:
        case CorElementType.ELEMENT_TYPE_ARRAY:
        case CorElementType.ELEMENT_TYPE_STRING:
        case CorElementType.ELEMENT_TYPE_OBJECT:
        case CorElementType.ELEMENT_TYPE_SZARRAY:
          var type = ConstructTypeForceLoadAssembly(elementType);
          return myEvaluationContext.Session.NewParametrizedArray(myEvaluationContext, type, size);
      }

      // The fallback passes the element type's Type object and a boxed I4 size as the two
      // arguments of the CreateInstance method found by the base class.
      var arrayCreateMethod = GetArrayCreateInstanceMethod();
      var arrayElementType = Session.DebuggingHelper.GetTypeObject(StackFrame, elementType).Value;
      var arraySize = CreatePrimitiveValue(size);
      return DoCallMethod(new MethodSpecification(arrayCreateMethod), substitution, EmptyArray<IMetadataType>.Instance,
        new[] {arrayElementType, arraySize});
    }

    public override uint GetArrayLength(ICorDebugValue arrayValue)
    {
      // GetCount returns the total number of elements, which for a multi-dimensional array is the
      // product of all its dimensions.
      var corDebugArrayValue = CorValueUtil.GetRealObject<ICorDebugArrayValue>(arrayValue, myEvaluationContext);
      corDebugArrayValue.GetCount(out var size).AssertSucceeded(nameof(corDebugArrayValue) + "." + nameof(corDebugArrayValue.GetCount) + "(&size)");
      return size;
    }

    /// <summary>
    /// Forwards to DoCallMethod with the instantiation's own generic arguments as the method type
    /// arguments.
    /// </summary>
    public override ICorDebugValue CallMethod(MethodInstantiation methodInstantiation,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue[] args)
    {
      return DoCallMethod(methodInstantiation.MethodSpecification, substitution, methodInstantiation.GenericArguments, args);
    }

    /// <summary>
    /// Invokes a method in the debuggee. It substitutes the owner type, finds the function by token
    /// in the owner's module and prepares the arguments. It then joins the owner's and the method's
    /// type arguments, builds a constructor call or a normal call, and runs it through the
    /// session's RuntimeInvoke.
    /// </summary>
    private ICorDebugValue DoCallMethod(MethodSpecification specification, IDictionary<IMetadataTypeParameter, IMetadataType> substitution,
      IMetadataType[] methodInstantiationArgs, ICorDebugValue[] args)
    {
      var metadataType = specification.OwnerType.SubstituteGenericArguments(substitution);
      // This Select is deferred, so each owner type argument is constructed only when Concat
      // enumerates it further down.
      var ownerTypeArguments = metadataType.Arguments.Select(ConstructTypeForceLoadAssembly);

      var corType = ConstructTypeForceLoadAssembly(metadataType);

      var module = CorMetadataUtil.GetCorTypeModule(corType, myEvaluationContext.Session, myEvaluationContext.AppDomain);
      var corDebugFunction = module.GetFunctionFromToken(specification.Method.Token.Value);

      ICorDebugValue[] preparedArguments;
      // Static methods and constructors take every argument as a parameter. Instance methods treat
      // args[0] as 'this' and prepare only the rest against the parameter list.
      if (specification.Method.IsStatic || specification.Method.IsConstructor())
      {
        preparedArguments = PrepareArguments(specification, methodInstantiationArgs, substitution, args);
      }
      else
      {
        if (args.Length < 1)
        {
          throw InterpreterErrors.InternalError("'this' arguments is missing");
        }

        // Skip(1) keeps parameter index i aligned with argument i + 1.
        var preparedArgsNoThis = PrepareArguments(specification, methodInstantiationArgs, substitution, args.Skip(1).ToArray());
        var thisArg = args[0];
        var corReferenceValue = thisArg.QI<ICorDebugReferenceValue>();
        if (corReferenceValue != null)
        {
          var realTypeOfThis = specification.OwnerType.SubstituteGenericArguments(substitution);
          // A 'this' that arrives as a pointer or byref is dereferenced to the instance. If the
          // owner is a value type, that instance is then boxed before the call.
          if (CorMetadataUtil.IsPointerLike(thisArg.Type()))
          {
            thisArg = corReferenceValue.Dereference();
            if (realTypeOfThis.IsValueType())
            {
              thisArg = CorValueUtil.Box(thisArg, myEvaluationContext.Session.Adapter, myEvaluationContext);
            }
          }

          // For a Nullable owner, 'this' is unwrapped to its underlying real object.
          if (realTypeOfThis.IsNullable())
          {
            thisArg = thisArg.GetRealObject(myEvaluationContext, true);
          }
        }

        preparedArguments = preparedArgsNoThis.Prepend(thisArg).ToArray();
      }

      // Method type arguments are substituted with the frame's substitution and constructed one by
      // one. They must follow the owner's type arguments, because parameterized ICorDebug calls
      // take class type arguments first and then method type arguments.
      var methodInstantiationArgsArray = methodInstantiationArgs
        .Select(type => ConstructTypeForceLoadAssembly(type.SubstituteGenericArguments(substitution))).ToArray();
      var typeArguments = ownerTypeArguments.Concat(methodInstantiationArgsArray).ToArray();

      var isCtorCall = CorMetadataUtil.IsCtorCall(corDebugFunction, Session);
      var methodCall = isCtorCall
        ? new CorParameterizedConstructorMethodCall(Session, corDebugFunction, typeArguments,
          preparedArguments, StackFrame.CallStack.Thread, Options, myEvaluationContext.Eval)
        : new CorParameterizedMethodCall(Session, corDebugFunction, typeArguments,
          preparedArguments, StackFrame.CallStack.Thread, Options, myEvaluationContext.Eval);

      var methodResult = myEvaluationContext.Session.RuntimeInvoke(myEvaluationContext, methodCall);

      // A void result comes back as the shared void value instance, which is reported to the
      // interpreter as null.
      return methodResult == ICorDebugVoidValue.Instance ? null : methodResult;
    }

    /// <summary>
    /// Shapes each argument to its declared parameter type, which is resolved first against the
    /// method's own instantiation and then against the frame's substitution. The argument array
    /// must not be longer than the method's parameter list, because parameters are indexed by
    /// argument position.
    /// </summary>
    private ICorDebugValue[] PrepareArguments(MethodSpecification specification, IMetadataType[] methodInstantiationArgs, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue[] argsExceptThis)
    {
      var corArgs = new ICorDebugValue[argsExceptThis.Length];
      for (var i = 0; i < argsExceptThis.Length; i++)
      {
        var arg = argsExceptThis[i];
        var paramTypeRaw = specification.Method.Parameters[i].Type; // could be generic type param
        var substitutedParamType = paramTypeRaw.SubstituteGenericArguments(specification, methodInstantiationArgs);
        var paramType = substitutedParamType.SubstituteGenericArguments(substitution);

        var corReferenceValue = arg.QI<ICorDebugReferenceValue>();
        if (corReferenceValue != null)
        {
          // special case for enums: enums should not be by reference but by value
          if (paramType.IsEnum() || paramType.IsNullable() || GetValueMetadataType(arg).IsNullable())
          {
            corArgs[i] = corReferenceValue.GetRealObject(myEvaluationContext);
            continue;
          }
        }

        // Primitive and struct values are converted to the parameter's element type. For example,
        // an I4 argument for a long parameter becomes a new I8 value. The enum object
        // ConvertIfNeeded may also report through its out parameter is not used here.
        var corGenericValue = arg.QI<ICorDebugGenericValue>();
        if (corGenericValue != null)
        {
          ICorDebugValue boxed;
          corArgs[i] = ConvertIfNeeded(corGenericValue, paramType, out boxed);
        }
        else
        {
          corArgs[i] = arg;
        }
      }

      return corArgs;
    }

    [NotNull]
    public override MethodInstantiation LookupGenericInterfaceMethodOnArray(MethodInstantiation methodInstantiation)
    {
      var assembly = methodInstantiation.MethodSpecification.OwnerType.Type.Assembly;
      if (assembly == null)
      {
        throw InterpreterErrors.InternalError("Can't find assembly metadata for owner type " + methodInstantiation.MethodSpecification.OwnerType.AssemblyQualifiedName);
      }
      var metadataClassType = assembly.GetTypeFromQualifiedName(KnownTypes.SZArrayHelper, false) as IMetadataClassType;
      if (metadataClassType == null) 
      { 
        throw InterpreterErrors.InternalError("Can't find metadataClassType for " + KnownTypes.SZArrayHelper + " in $" + (assembly.AssemblyName?.FullName ?? "<null assembly name>"));
      }
      var metadataMethod = methodInstantiation.MethodSpecification.Method;
      var typeInfo = metadataClassType.GetTypeInfoForMetadataType();
      if (typeInfo == null)
      {
        throw InterpreterErrors.InternalError("Can't get type info for " + metadataClassType.FullName);
      }
      var overload = typeInfo.GetMethods().Where(m => m.Name == metadataMethod.Name).SingleOrFirstErr();
      var instantiationOnArray = new MethodSpecification(overload, metadataClassType);
      return new MethodInstantiation(instantiationOnArray, methodInstantiation.MethodSpecification.OwnerType.GetGenericArgumentsForType());
    }

    [NotNull]
    public override ICorDebugValue Box(ICorDebugValue value, IMetadataType reinterpretAsType,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var genericValue = value.QI<ICorDebugGenericValue>();
      if (genericValue != null)
      {
        if (reinterpretAsType == null)
        {
          return CorValueUtil.Box(genericValue, myEvaluationContext.Session.Adapter, myEvaluationContext);
        }
        else
        {
          var targetType = reinterpretAsType.SubstituteGenericArguments(substitution);
          ICorDebugValue boxed;
          var converted = ConvertIfNeeded(genericValue, targetType, out boxed);
          return boxed ?? CorValueUtil.Box(converted, myEvaluationContext.Session.Adapter, myEvaluationContext);
        }
      }

      return value;
    }

    /// <summary>
    /// Converts a primitive or enum value to the element type of asType. A new value is returned
    /// only when a conversion happens. When the target is an enum, the enum instance created for it
    /// is also returned through boxed. Values that cannot be converted are returned unchanged.
    /// </summary>
    private ICorDebugGenericValue ConvertIfNeeded(ICorDebugGenericValue value, IMetadataType asType, out ICorDebugValue boxed)
    {
      boxed = null;
      var expectedElementType = GetElementType(asType);
      var actualElementType = value.Type();
      
      // Identical primitive element types need no work. VALUETYPE is excluded because two value
      // types with the same element type can still differ, for example an enum and a plain struct.
      if (expectedElementType == actualElementType && expectedElementType != CorElementType.ELEMENT_TYPE_VALUETYPE)
      {
        return value;
      }
      
      switch (expectedElementType)
      {
        // END and VOID cannot be the type of an argument or result, so they are rejected.
        case CorElementType.ELEMENT_TYPE_END:
        case CorElementType.ELEMENT_TYPE_VOID:
          throw InterpreterErrors.VerificationError($"Unexpected return element type {expectedElementType}");
        case CorElementType.ELEMENT_TYPE_BOOLEAN:
        case CorElementType.ELEMENT_TYPE_CHAR:
        case CorElementType.ELEMENT_TYPE_I1:
        case CorElementType.ELEMENT_TYPE_U1:
        case CorElementType.ELEMENT_TYPE_I2:
        case CorElementType.ELEMENT_TYPE_U2:
        case CorElementType.ELEMENT_TYPE_I4:
        case CorElementType.ELEMENT_TYPE_U4:
        case CorElementType.ELEMENT_TYPE_I8:
        case CorElementType.ELEMENT_TYPE_U8:
        case CorElementType.ELEMENT_TYPE_R4:
        case CorElementType.ELEMENT_TYPE_R8:
        case CorElementType.ELEMENT_TYPE_VALUETYPE:
        case CorElementType.ELEMENT_TYPE_I:
        case CorElementType.ELEMENT_TYPE_U:
          ICorDebugValue targetValue;
          // A non-enum struct target is left alone. For an enum target, the element type to
          // convert to becomes the type of the enum's first field, and an enum instance is
          // allocated without a constructor to receive the result.
          if (expectedElementType == CorElementType.ELEMENT_TYPE_VALUETYPE)
          {
            if (!asType.IsEnum())
            {
              return value;
            }

            var expectedClassType = (IMetadataClassType) asType;
            var fields = expectedClassType.Type.GetFields();
            if (fields.Length == 0)
            {
              throw InterpreterErrors.VerificationError($"Enum type {asType} has no fields");
            }

            // For example, an enum whose first field is a byte gives U1, so an I4 value of 5 is
            // later converted to a byte 5 and stored in the new enum instance.
            var actualEnumUnderlyingType = fields[0].Type;
            expectedElementType = GetElementType(actualEnumUnderlyingType);
            var corEnumType = CorMetadataUtil.ConstructCorType(asType, myGenericTypeArguments, myGenericMethodArguments, myEvaluationContext);
            var corClass = corEnumType.GetClass();
            var corDebugTypes = corEnumType.TypeParameters(true);
            var call = new CorNewObjectNoConstructorCall(Session, corClass, corDebugTypes, StackFrame.CallStack.Thread, Options, myEvaluationContext.Eval);
            targetValue = Session.RuntimeInvoke(myEvaluationContext, call);
            boxed = targetValue;
          }
          else
          {
            // For a primitive target, a fresh value of the target element type is created to
            // receive the converted number.
            myEval.CreateValue(expectedElementType, null, out var expectedValue)
              .AssertSucceeded("myEval.CreateValue(expectedElementType, null, out var expectedValue)");
            targetValue = expectedValue.QIStrong<ICorDebugGenericValue>();
          }

          object nativeValue;

          // The source number is read directly from primitives, or from the underlying value when
          // the source is an enum. A source struct that is not an enum, or any other kind of
          // source, stops the conversion and the original value is returned.
          if (actualElementType >= CorElementType.ELEMENT_TYPE_BOOLEAN &&
              actualElementType <= CorElementType.ELEMENT_TYPE_R8 ||
              actualElementType == CorElementType.ELEMENT_TYPE_I ||
              actualElementType == CorElementType.ELEMENT_TYPE_U
          )
          {
            nativeValue = value.GetValue();
          }
          else if (actualElementType == CorElementType.ELEMENT_TYPE_VALUETYPE)
          {
            if (!value.IsEnum(myEvaluationContext))
            {
              return value;
            }

            var unboxed = value.GetEnumUnderlyingValue(myEvaluationContext);
            var unboxedGeneric = unboxed.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
            nativeValue = unboxedGeneric.GetValue();
          }
          else
          {
            return value;
          }

          // The conversion follows CLR conv semantics for the target element type. For example,
          // converting the I4 value 300 to an I8 target gives 300 as a long.
          var converted = myClrArithmetic.Conv(nativeValue, (ElementType) expectedElementType);
          var valueAsEnum = targetValue.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
          // For plain primitives the number is written directly. The callback applies when the
          // target is a value type: it writes the number into the enum's underlying field instead.
          valueAsEnum.SetValue(converted, valueTypeValue =>
          {
            var realObject = valueTypeValue.GetEnumUnderlyingValue(myEvaluationContext).GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
            realObject.SetValue(converted);
          });

          return valueAsEnum;
        default:
          return value;
      }
    }

    /// <summary>
    /// Adapts a raw call result to the declared return type. Pointer results become synthetic
    /// pointer values. Primitive and struct results are converted, preferring the enum instance
    /// when one is created. Enum returns are unwrapped, and enum values returned for an integral
    /// type are reduced to their underlying number.
    /// </summary>
    public override ICorDebugValue NormalizeReturnValue(
      IMetadataType returnType,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution,
      ICorDebugValue returnValue)
    {
      if (returnType is IMetadataPointerType pointerType)
      {
        // The result is read as a 64-bit address. A managed class behind the pointer is rejected,
        // because only unmanaged types can be pointed to.
        var address = (long) AsPrimitive(returnValue, ElementType.I8);
        var underlyingMetadataType = pointerType.Type;

        if (underlyingMetadataType is IMetadataClassType cType && !cType.IsValueType())
        {
          throw InterpreterErrors.VerificationError("Underlying type of a pointer cannot be managed type");
        }

        var underlyingCorType = ConstructTypeForceLoadAssembly(underlyingMetadataType.SubstituteGenericArguments(substitution));

        var appDomain = myEval.GetThread().GetAppDomain();
        // The factory creates a default instance of the pointed-to type only when the synthetic
        // pointer needs a value to read into.
        return new SyntheticCorPointerReferenceValue(appDomain, address, TargetIs64Bit, underlyingCorType,
          () => NewObjectNoConstructor(underlyingCorType).GetRealObject<ICorDebugGenericValue>(myEvaluationContext));
      }

      var genericReturnValue = returnValue.QI<ICorDebugGenericValue>();
      if (genericReturnValue != null)
      {
        var resultValue = ConvertIfNeeded(genericReturnValue, returnType.SubstituteGenericArguments(substitution), out var boxed);
        return boxed ?? resultValue;
      }

      // Reached only when the result is not a generic value, such as a boxed reference; for an
      // enum return type the wrapper is removed.
      if (returnType.IsEnum())
      {
        return returnValue.Unwrap();
      }

      var expectedElementType = returnType.ToElementType();
      var unwrapped = returnValue.Unwrap();

      // If an integral type is expected but the unwrapped result turns out to be an enum, its
      // underlying number is returned instead.
      if (expectedElementType.IsIntegral())
      {
        var generic = unwrapped.QI<ICorDebugGenericValue>();
        if (generic != null && generic.IsEnum(myEvaluationContext))
        {
          return generic.GetEnumUnderlyingValue(myEvaluationContext);
        }
      }

      return returnValue;
    }

    public override int GetLocalsCount()
    {
      return (int) Frame.GetLocalsCount();
    }

    /// <summary>
    /// Uses the value's exact runtime type, including generic instantiation, and maps it back to
    /// metadata.
    /// </summary>
    public override IMetadataType GetValueMetadataType(ICorDebugValue value)
    {
      var exactType = value.GetExactType();
      return CorMetadataUtil.GetMetadataType(exactType, myEvaluationContext.Session);
    }

    /// <summary>
    /// Returns the value as a boxed number. Primitives are returned as they are, and enum structs
    /// give their underlying value. PTR gives the address the pointer holds and BYREF gives the
    /// address reported by GetAddress, both as long with isPointerAddress set to true. Any other
    /// element type is a verification error.
    /// </summary>
    public override object AsPrimitive(ICorDebugValue value, out bool isPointerAddress)
    {
      isPointerAddress = false;
      var corType = value.Type();
      switch (corType)
      {
        case CorElementType.ELEMENT_TYPE_BOOLEAN:
        case CorElementType.ELEMENT_TYPE_CHAR:
        case CorElementType.ELEMENT_TYPE_I1:
        case CorElementType.ELEMENT_TYPE_U1:
        case CorElementType.ELEMENT_TYPE_I2:
        case CorElementType.ELEMENT_TYPE_U2:
        case CorElementType.ELEMENT_TYPE_I4:
        case CorElementType.ELEMENT_TYPE_U4:
        case CorElementType.ELEMENT_TYPE_I8:
        case CorElementType.ELEMENT_TYPE_U8:
        case CorElementType.ELEMENT_TYPE_R4:
        case CorElementType.ELEMENT_TYPE_R8:
        case CorElementType.ELEMENT_TYPE_I:
        case CorElementType.ELEMENT_TYPE_U:
          var genericValue = value.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
          return genericValue.GetValue();
        case CorElementType.ELEMENT_TYPE_VALUETYPE:
          var valueTypeValue = value.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
          // Only enums have a single numeric meaning among value types, so any other struct is
          // rejected.
          if (!valueTypeValue.IsEnum(myEvaluationContext))
          {
            throw InterpreterErrors.VerificationError($"Cannot get a value of element type {corType} as primitive");
          }

          var enumUnderlyingValue = valueTypeValue.GetEnumUnderlyingValue(myEvaluationContext);
          var enumUnderlyingValueGeneric = enumUnderlyingValue.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
          return enumUnderlyingValueGeneric.GetValue();
        case CorElementType.ELEMENT_TYPE_PTR:
          isPointerAddress = true;
          var refValuePtr = value.QI<ICorDebugReferenceValue>();
          if (refValuePtr != null)
          {
            refValuePtr.GetValue(out var address).AssertSucceeded("referenceValue.GetValue(&address)");
            return (long) address;
          }

          throw InterpreterErrors.NotImplemented($"Unexpected type of value for element type {corType}");
        case CorElementType.ELEMENT_TYPE_BYREF:
          isPointerAddress = true;
          value.GetAddress(out var byRefAddress).AssertSucceeded(nameof(value) + "." + nameof(value.GetAddress) + "(&address)");
          return (long) byRefAddress;
        default:
          throw InterpreterErrors.VerificationError($"Cannot get a value of element type {corType} as primitive");
      }
    }

    /// <summary>
    /// Maps the boxed object's CLR type to an element type, creates a value of that type through
    /// the eval and stores the number in it. For example, a boxed int 42 becomes an I4 holding 42.
    /// Objects outside the primitive range, such as a string, raise a verification error.
    /// </summary>
    public override ICorDebugValue CreatePrimitiveValue(object value)
    {
      var type = value.GetType();
      var corElementType = type.ToElementType();

      if (corElementType >= CorElementType.ELEMENT_TYPE_BOOLEAN && corElementType <= CorElementType.ELEMENT_TYPE_R8 ||
          corElementType == CorElementType.ELEMENT_TYPE_I || corElementType == CorElementType.ELEMENT_TYPE_U)
      {
        myEval.CreateValue(corElementType, null, out var corDebugValue)
          .AssertSucceeded("myEval.CreateValue(corElementType, null, out corDebugValue)");
        var genericValue = corDebugValue.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
        genericValue.SetValue(value);

        return corDebugValue;
      }

      throw InterpreterErrors.VerificationError($"Cannot create value from object of type {type}");
    }

    /// <summary>
    /// The indices address one element and are given per dimension, so a two-dimensional array
    /// takes two of them.
    /// </summary>
    public override ICorDebugValue GetArrayElement(ICorDebugValue arrayReference, params int[] indices)
    {
      var arrayValue = arrayReference.GetRealObject<ICorDebugArrayValue>(myEvaluationContext);
      return arrayValue.GetElement(indices);
    }

    /// <summary>
    /// When the target element holds a primitive or struct, the source is unwrapped to its generic
    /// value first. CopyTo then copies the contents rather than a reference wrapper.
    /// </summary>
    public override void SetArrayElement(ICorDebugValue arrayReference, ICorDebugValue newValue, params int[] indices)
    {
      var value = GetArrayElement(arrayReference, indices);
      if (value.Is<ICorDebugGenericValue>())
      {
        newValue = newValue.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
      }

      newValue.CopyTo(value);
    }

    /// <summary>
    /// Unboxing is done by resolving the value to its real object with GetRealObject.
    /// </summary>
    public override ICorDebugValue Unbox(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorDebugValue value)
    {
      return value.GetRealObject(myEvaluationContext, false);
    }

    public override bool IsCopyToSupported()
    {
      return true;
    }

    /// <summary>
    /// The source is resolved to its real object before copying, so a reference or handle on the
    /// source side is looked through.
    /// </summary>
    public override void CopyTo(ICorDebugValue source, ICorDebugValue dest)
    {
      var realObject = source.GetRealObject(myEvaluationContext, false);
      realObject.CopyTo(dest);
    }

    /// <summary>
    /// A COM object reports the interface types it has cached, mapped to metadata and collected in
    /// a set that uses the metadata type comparer. Any other value yields the shared empty set.
    /// </summary>
    public override ISet<IMetadataType> GetComInterfaces(ICorDebugValue value)
    {
      var realObject = value.GetRealObject(myEvaluationContext);
      var comObjectValue = realObject.QI<ICorDebugComObjectValue>();
      if (comObjectValue != null)
      {
        var cachedInterfaceTypes = comObjectValue.GetCachedInterfaceTypes();
        var interfaceMetadataTypes =
          cachedInterfaceTypes.Select(type => CorMetadataUtil.GetMetadataType(type, myEvaluationContext.Session));
        return new HashSet<IMetadataType>(interfaceMetadataTypes, MetadataTypeComparer.Instance);
      }

      return EmptySet<IMetadataType>.Instance;
    }

    /// <summary>
    /// Makes sure the runtime type can be constructed, which may load the generated assembly,
    /// before asking the debugging helper for the Type object.
    /// </summary>
    public override ICorDebugValue GetTypeObject(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      ConstructTypeForceLoadAssembly(metadataType);
      return Session.DebuggingHelper.GetTypeObject(metadataType, substitution, StackFrame).Value;
    }

    public override ICorDebugValue GetMethodInfo(MethodInstantiation method, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      return myEvaluationContext.Session.DebuggingHelper.GetMethodInfo(StackFrame, method, genericType, substitution).Value;
    }

    public override ICorDebugValue GetFieldInfo(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      return myEvaluationContext.Session.DebuggingHelper.GetFieldInfo(StackFrame, field, genericType, substitution).Value;
    }

    /// <summary>
    /// When requested, the field's owner type is constructed first, so its assembly is loaded
    /// before the helper looks up the field handle.
    /// </summary>
    public override ICorDebugValue GetFieldInfoHandle(FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, bool forceFieldAssemblyLoad = false)
    {
      if (forceFieldAssemblyLoad)
      {
        ConstructTypeForceLoadAssembly(field.OwnerType.SubstituteGenericArguments(substitution));
      }
      return Session.DebuggingHelper.GetFieldHandle(myStackFrame, field, genericType, substitution).Value;
    }

    /// <summary>
    /// The helper locates the method by the owner's assembly full name, the owner's full type name
    /// and the method token.
    /// </summary>
    public override ICorDebugValue GetMethodAddress(MethodInstantiation methodInstantiation, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var ownerType = methodInstantiation.MethodSpecification.OwnerType.SubstituteGenericArguments(substitution);
      var functionPointer = myEvaluationContext.Session.DebuggingHelper.GetMethodFunctionPointer(StackFrame,
        ownerType.Type.Assembly.AssemblyName.FullName, ownerType.FullName, (int) methodInstantiation.MethodSpecification.Method.Token.Value);
      return functionPointer.Value;
    }

    /// <summary>
    /// The target object may be null, for example for a static target method, and is wrapped as it
    /// is for the helper.
    /// </summary>
    public override ICorDebugValue CreateDelegateValue(MethodInstantiation targetMethod, IDictionary<IMetadataTypeParameter, IMetadataType> substitution,
      IMetadataClassType delegateType, ICorDebugValue targetObjectCanBeNull)
    {
      return myEvaluationContext.Session.DebuggingHelper.CreateDelegateForMethod(StackFrame, targetMethod, delegateType,
          substitution,
          SimpleCorValue.Create(targetObjectCanBeNull)).Value;
    }

    /// <summary>
    /// The size comes from the constructed runtime type in the eval thread's app domain. If the
    /// runtime cannot report it, an unsupported-runtime error is raised.
    /// </summary>
    public override uint SizeOf(IMetadataClassType metadataType, Dictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      metadataType = metadataType.SubstituteGenericArguments(substitution);
      var corDebugType = ConstructTypeForceLoadAssembly(metadataType);
      if (corDebugType.TryGetSizeOf(myEval.GetThread().GetAppDomain(), out var sizeOf))
      {
        return (uint) sizeOf;
      }
      throw InterpreterErrors.UnsupportedRuntimeError_SizeOf();
    }

    /// <summary>
    /// Returns null when no user object has the given name. Otherwise the stored reference is read
    /// with the current options.
    /// </summary>
    [CanBeNull]
    public override ICorDebugValue GetUserObject(string name)
    {
      var valueReference = myUserObjects.GetObject(name);
      if (valueReference == null)
        return null;
      return valueReference.GetValue(Options).Value;
    }

    public override ICorDebugValue DereferenceByRef(ICorDebugValue value)
    {
      return value.TryDereferenceByRef();
    }

    /// <summary>
    /// Registers a new synthetic variable that starts with a default value. Value types get an
    /// instance allocated without a constructor. Arrays get the debugging helper's default byref,
    /// dereferenced. Every other type starts as a typed null reference.
    /// </summary>
    public override void CreateSyntheticVariable(string name, IMetadataType metadataTypeInfo, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var substitutedType = metadataTypeInfo.SubstituteGenericArguments(substitution);
      ICorDebugValue variable;
      if (substitutedType.IsValueType())
      {
        var corDebugType = CorMetadataUtil.ConstructCorType(substitutedType, myEvaluationContext);
        variable = NewObjectNoConstructor(corDebugType);
      }
      else if (substitutedType is MetadataArrayType)
      {
        var corValue = Session.DebuggingHelper.GetDefaultByRef(myStackFrame, substitutedType.ToLite()).Value;
        variable = corValue.QI<ICorDebugReferenceValue>().Dereference();
      }
      else
      {
        variable = CreateNullReference(substitutedType, substitution);
      }

      mySyntheticVariableManager.Add(SimpleCorValue.Create(variable), substitutedType, name, StackFrame);
    }

    /// <summary>
    /// Converts primitive or enum values to the variable's declared type, then makes sure a handle
    /// is stored. Values that are not references are boxed and held by a strong handle, non-null
    /// references get a strong handle, and null references become a typed null. A handle that
    /// cannot be obtained throws.
    /// </summary>
    public override void SetSyntheticVariable(string name, ICorDebugValue value, IMetadataType metadataClassType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var genericValue = value.QI<ICorDebugGenericValue>();
      if (genericValue != null)
      {
        ICorDebugValue boxed;
        var converted = ConvertIfNeeded(genericValue, metadataClassType, out boxed);

        value = boxed ?? converted;
      }
      if (!value.Is<ICorDebugHandleValue>())
      {
        if (!value.Is<ICorDebugReferenceValue>())
        {
          // Plain ICorDebug values stop being usable once the debuggee runs again, while a strong
          // handle stays usable, which is why a handle is taken before storing.
          value = CorValueUtil.Box(value, Session.Adapter, myEvaluationContext).GetStrongHandleValue();
          if (value == null)
          {
            throw new Exception("getting handle is failed");
          }
        }
        else
        {
          var  referenceValue = value.QI<ICorDebugReferenceValue>();

          if (referenceValue.IsNull())
          {
            value = CreateNullReference(metadataClassType, substitution);
          }
          else
          {
            value = value.GetStrongHandleValue();
            if (value == null)
            {
              throw new Exception("getting handle is failed");
            }           
          }
          
        }
      }
      mySyntheticVariableManager.Update(name, SimpleCorValue.Create(value), metadataClassType, Options);
    }

    /// <summary>
    /// Returns a stored variable with its metadata type. Value types and primitives other than
    /// string are unwrapped to their generic value so they behave like primitives. An unknown name
    /// yields the default pair, with both parts null.
    /// </summary>
    public override (ICorDebugValue value, IMetadataType metadataType) GetSyntheticVariable(string name)
    {
      if (mySyntheticVariableManager.TryGet(name, out var variable))
      {
        var value = variable.GetValue(Options);
        if (variable.MetadataType.FullName != KnownTypes.String && (
              variable.MetadataType.IsValueType() || myEvaluationContext.Session.Adapter.IsPrimitive(myEvaluationContext, value)))
        {
          var corDebugValue = value.Value.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
          return (corDebugValue, variable.MetadataType);
        }

        return (value.Value, variable.MetadataType);
      }

      return default;
    }

    /// <summary>
    /// Results are recorded only when evaluation stops on breakpoints. A null result is stored as
    /// null rather than wrapped.
    /// </summary>
    public override void SaveOrUpdateEvaluationResult(IMetadataType type, ICorDebugValue result)
    {
      if (!Options.StopOnBreakpoints)
        return;
      mySyntheticVariableManager.AddEvaluationResult(type, result != null ? SimpleCorValue.Create(result) : null, StackFrame);
    }

    public override bool IsByRef(ICorDebugValue value)
    {
      return value.Type() == CorElementType.ELEMENT_TYPE_BYREF;
    }

    /// <summary>
    /// Prepares a value passed for a managed reference parameter. The substituted type must be a
    /// reference type, otherwise an ArgumentException is thrown. Simple primitive structs are boxed
    /// from the current value, and other structs get a fresh instance made without a constructor.
    /// Null class or array references are replaced by the helper's default byref, and any other
    /// referenced type is not supported.
    /// </summary>
    public override ICorDebugValue PrepareManagedReferenceArgBeforeCall(ICorDebugValue value, IMetadataType type, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var substitutedType = type.SubstituteGenericArguments(substitution);
      if (!(substitutedType is IMetadataReferenceType referenceType)) throw new ArgumentException(nameof(type));

      ICorDebugValue CreateIfNullByRef()
      {
        return Session.DebuggingHelper.GetDefaultByRef(myStackFrame, referenceType.Type.ToLite()).Value;
      }
      
      if (referenceType.Type is IMetadataClassType classType)
      {
        if (classType.IsValueType())
        {
          if (classType.ToElementType().IsSimplePrimitive())
          {
            var genValue = value.GetRealObject<ICorDebugGenericValue>(myEvaluationContext);
            return Box(genValue, referenceType.Type, substitution);
          }
    
          return NewObjectNoConstructor(referenceType.Type, substitution);
        }
        return IsNull(value) ? CreateIfNullByRef() : value;
      }

      if (referenceType.Type is IMetadataArrayType)
      {
        return IsNull(value) ? CreateIfNullByRef() : value;
      }

      throw new NotSupportedException();
    }

    /// <summary>
    /// Restores only values that were not already passed by reference and that are non-null
    /// references. In every other case it reports false and restored is null.
    /// </summary>
    public override bool TryReAssignParameterAfterMethodCall(ICorDebugValue value, IMetadataType type, Dictionary<IMetadataTypeParameter, IMetadataType> substitution, bool passedByRefAlready, out ICorDebugValue restored)
    {
      if (!passedByRefAlready && value.Is<ICorDebugReferenceValue>() && !value.QI<ICorDebugReferenceValue>().IsNull())
      {
        restored = RestoreArgValueAfterMethodCall(value, type, substitution);
        return true;
      }

      restored = null;
      return false;
    }

    /// <summary>
    /// If the reference can be dereferenced, a BYREF value gives back its target: a null target as
    /// it is, anything else wrapped in a strong handle. Other references are returned unchanged. If
    /// dereferencing fails, a fresh value of the declared type is read from the value's address.
    /// </summary>
    private ICorDebugValue RestoreArgValueAfterMethodCall(ICorDebugValue value, IMetadataType type, Dictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var referenceValue = value.QI<ICorDebugReferenceValue>();
      if (referenceValue == null) throw new ArgumentException();
      // Referenced by reference
      if (referenceValue.Dereference(out var dereferenced).SUCCEEDED())
      {
        // this is something that requires special handling BYREF ref ptr => BYREF valuetype
        // or null
        if (value.Type() == CorElementType.ELEMENT_TYPE_BYREF)
        {
          var doubleDeref = referenceValue.Dereference();
          if (IsNull(doubleDeref))
          {
            return doubleDeref;
          }
          else
          {
            return doubleDeref.GetStrongHandleValue();
          }         
        }
        return referenceValue;
      }
      var newValueAddress = (long) value.GetAddress();
      return CopyValueFromMemory(newValueAddress, type, substitution);
    }

    #region CanBeTreatedAsAddress

    /// <summary>
    /// Element types from BOOLEAN through U8, plus PTR, count as addresses. R4, R8 and all other
    /// element types return false.
    /// </summary>
    public override bool CanBeTreatedAsAddress(ICorDebugValue originValue)
    {
      var corElementType = originValue.Type();
      if (corElementType >= CorElementType.ELEMENT_TYPE_BOOLEAN &&
          corElementType <= CorElementType.ELEMENT_TYPE_U8 ||
          corElementType == CorElementType.ELEMENT_TYPE_PTR)
      {
        return true;
      }

      return false;
    }

    #endregion

    #region NewObjectNoConstructor

    /// <summary>
    /// Allocates an instance of the substituted type without running a constructor. For value types
    /// the new object is unboxed so the caller receives the struct itself rather than its box.
    /// </summary>
    public override ICorDebugValue NewObjectNoConstructor(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      var corDebugType = ConstructTypeForceLoadAssembly(metadataType.SubstituteGenericArguments(substitution));
      var newObject = NewObjectNoConstructor(corDebugType);
      if (metadataType.IsValueType())
      {
        newObject = Unbox(metadataType, substitution, newObject);
      }

      return newObject;
    }

    /// <summary>
    /// Shared allocator used by the public overload, by the memory-copy methods and by the
    /// synthetic pointer factory.
    /// </summary>
    private ICorDebugValue NewObjectNoConstructor(ICorDebugType corType)
    {
      return CorDebugTypeUtil.NewObjectNoConstructor(corType, myEvaluationContext);
    }

    #endregion    

    private IMetadataType ToMetadataType(ICorDebugType type)
    {
      return CorMetadataUtil.GetMetadataType(type, myEvaluationContext.Session);
    }
  }
}
