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
using Mono.Debugging.Win32.TypeSystem;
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

    public IInvocator<CorEvaluationContext, ICorDebugType, ICorValue> Invocator => this;

    public ICorValue CreateValue(CorEvaluationContext context, object value) => throw new NotImplementedException();

    public Task<ICorValue> InvokeStaticMethod(CorEvaluationContext context, ICorDebugType type, string methodName, params ICorValue[] arguments) =>
      throw new NotImplementedException();

    public bool IsPrimitive(CorEvaluationContext context, ICorValue value) => throw new NotImplementedException();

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
      var declaringType = Utils.CorMetadataUtil.GetMethodInfo(function, Session)?.Method.DeclaringType ??
                          throw new InvalidOperationException($"No metadata for the function 0x{function.GetToken():X8}");
      var elementType = declaringType.IsValueType() ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS;
      JetBrains.UI.Interop.HResultsEx.AssertSucceeded(function.GetClass(out var corClass), "ICorDebugFunction.GetClass");
      JetBrains.UI.Interop.HResultsEx.AssertSucceeded(corClass.GetParameterizedType(elementType,
        frame.GetTypeParamEnumWithSkip().Take(declaringType.TypeParameters.Length).ToArray(), out var type), "ICorDebugClass.GetParameterizedType");
      return type;
    }

    /// <summary>
    /// The state machine's type arguments that belong to the kickoff method: its last ones.
    /// </summary>
    public List<ICorDebugType> GetAsyncMethodGenericTypesFromStateMachine(IMetadataMethod kickoffMethod, [CanBeNull] ICorDebugValue stateMachine)
    {
      if (stateMachine == null || kickoffMethod.TypeParameters.Length == 0)
        return new List<ICorDebugType>();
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

    public ICorValue GetTypeObject(IStackFrame frame, IMetadataType metadataType) => throw new NotImplementedException();
    public ICorValue GetTypeObject(IMetadataType metadataType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, IStackFrame frame) =>
      GetTypeObject(frame, metadataType.SubstituteGenericArguments(substitution));
    public ICorValue MakeArrayType(IStackFrame frame, ICorValue elementTypeObject, int rank) => throw new NotImplementedException();
    public ICorValue GCHandleAllocAddress(IStackFrame frame, ICorValue value) => throw new NotImplementedException();
    public ICorValue GCHandleFreeByAddress(IStackFrame frame, ICorValue address) => throw new NotImplementedException();
    public void LoadAssemblyFromLocation(IStackFrame frame, string location) => throw new NotImplementedException();
    public ICorValue LoadAssembly(IStackFrame frame, byte[] assembly, [CanBeNull] byte[] symbols) => throw new NotImplementedException();
    public ICorValue GetMethodInfo(IStackFrame frame, MethodInstantiation method, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) => throw new NotImplementedException();
    public ICorValue GetFieldInfo(IStackFrame frame, FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) => throw new NotImplementedException();
    public ICorValue GetFieldHandle(IStackFrame frame, FieldSpecification field, IMetadataType genericType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution) => throw new NotImplementedException();
    public ICorValue GetMethodFunctionPointer(IStackFrame frame, string assemblyName, string typeName, int methodToken) => throw new NotImplementedException();
    public ICorValue CreateDelegateForMethod(IStackFrame frame, MethodInstantiation targetMethod, IMetadataClassType delegateType, IDictionary<IMetadataTypeParameter, IMetadataType> substitution, ICorValue target) => throw new NotImplementedException();
    public ICorValue GetDefaultByRef(IStackFrame frame, IMetadataTypeLite type) => throw new NotImplementedException();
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
    public IReifiedType Base => throw new NotImplementedException();
    public IEnumerable<IValueReference> GetStaticProperties(IStackFrame frame, Func<IMetadataPropertyLite, bool> filter) => throw new NotImplementedException();
    public IEnumerable<IValueReference> GetStaticFields(IStackFrame frame, Func<IMetadataFieldLite, bool> filter) => throw new NotImplementedException();
    public ICorValue GetTypeObject(IStackFrame frame, IValueFetchOptions options) => throw new NotImplementedException();
  }

  /// <summary>
  /// The types of the debuggee's app domains.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTypeUniverse : ITypeUniverse
  {
    private readonly CorDebuggerSession mySession;

    public CorTypeUniverse(CorDebuggerSession session)
    {
      mySession = session;
    }

    public IMetadataTypeLite GetTypeByAssemblyQualifiedName(IStackFrame frame, IMetadataClassType typeName) => throw new NotImplementedException();
    public CorReifiedType GetReifiedType(ICorDebugType type) => throw new NotImplementedException();
    [CanBeNull] public CorReifiedType GetReifiedType(ulong appDomainId, IMetadataTypeLite type) => throw new NotImplementedException();
    public void RunClassInitializer(CorReifiedType type, IStackFrame frame, IValueFetchOptions options) => throw new NotImplementedException();
  }
}
