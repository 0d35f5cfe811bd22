/*
 * Gives access to a debugging helper type in the target process and exposes one method per helper
 * operation. Each method selects the helper method, by name or, for `GetMscorlibLocation`, by a
 * predefined selector. It then marshals the arguments into debuggee values through the domain's
 * value factory and returns an `ICallable` for the caller to use. Several methods take values that
 * already live in the debuggee, such as type objects, and pass them unchanged.
 */
using System;
using Debugger.Common.Managed;
using JetBrains.Annotations;
using MetadataLite.API.Selectors;
using Marshallable;
using MetadataLite.Services;

namespace TypeSystem.KnownTypes.Predefined
{
  public class TargetDebuggingHelperType<TValue> : KnownTypeBase<TValue> where TValue : class
  {
    /// <summary>
    /// The type is named as type name, comma, assembly name, which is the assembly-qualified form.
    /// </summary>
    public TargetDebuggingHelperType([NotNull] IDomainKnownTypes<TValue> domainKnownTypes)
      : base(DebuggingHelp.DebuggingHelpTypeNames.TargetDebuggingHelperType + ", " + DebuggingHelp.TargetDebuggingHelper.AssemblyName, domainKnownTypes)
    {
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetMscorlibLocation()
    {
      return Get(MethodSelectors.TargetDebuggingHelper_GetMscorlibLocation);
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetAllPossibleExtensionsContainerNames()
    {
      return Get(MethodSelectors.ByName("GetAllPossibleExtensionsContainerNames"));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetAllNamespacesFromCorLib()
    {
      return Get(MethodSelectors.ByName("GetAllNamespacesFromCorLib"));
    }

    [MustUseReturnValue]
    public ICallable<TValue> LoadAssemblyByName(string assemblyName)
    {
      // The assembly name is marshalled as a debuggee string.
      return Get(MethodSelectors.ByName("LoadAssemblyByName"), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, assemblyName));
    }

    [MustUseReturnValue]
    public ICallable<TValue> LoadAssemblyFromBlob(byte[] blob)
    {
      // The byte array is marshalled into a debuggee value before the call.
      return Get(MethodSelectors.ByName("LoadAssemblyFromBlob"), ValueMarshallers.ByteArray(DomainTypes.KnownTypes.ValueFactory, blob));
    }

    [MustUseReturnValue]
    public ICallable<TValue> LoadAssemblyAndSymbolsFromBlob(byte[] blob, byte[] symbols)
    {
      // The assembly and symbol blobs are marshalled as two separate byte-array arguments,
      // assembly first.
      return Get(MethodSelectors.ByName("LoadAssemblyAndSymbolsFromBlob"), ValueMarshallers.ByteArray(DomainTypes.KnownTypes.ValueFactory, blob), ValueMarshallers.ByteArray(DomainTypes.KnownTypes.ValueFactory, symbols));
    }
    [MustUseReturnValue]
    public ICallable<TValue> LoadAssemblyFromLocation(string location)
    {
      return Get(MethodSelectors.ByName("LoadAssemblyFromLocation"), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, location));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetTypeFromName(string assemblyQualifiedName)
    {
      // The name is passed as a single debuggee string in assembly-qualified form.
      return Get(MethodSelectors.ByName("GetTypeFromName"), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, assemblyQualifiedName));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetTypeByAssemblyAndTypeName(string assemblyName, string typeFqn)
    {
      return Get(MethodSelectors.ByName("GetTypeByAssemblyAndTypeName"), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, assemblyName), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, typeFqn));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetField(TValue typeValue, int fieldToken)
    {
      // `typeValue` is an existing debuggee type object passed unchanged; the field is identified
      // by its integer metadata token.
      return Get(MethodSelectors.ByName("GetField"), ValueMarshallers.Value(typeValue), ValueMarshallers.Int(DomainTypes.KnownTypes.ValueFactory, fieldToken));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetFieldHandle(TValue typeValue, int fieldToken)
    {
      // Same arguments as `GetField`: the type object followed by the field token.
      return Get(MethodSelectors.ByName("GetFieldHandle"), ValueMarshallers.Value(typeValue), ValueMarshallers.Int(DomainTypes.KnownTypes.ValueFactory, fieldToken));
    }

    [MustUseReturnValue]
    public ICallable<TValue> MakeArrayType(TValue typeValue)
    {
      return Get(MethodSelectors.ByName("MakeArrayType"), ValueMarshallers.Value(typeValue));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetMethodPointer(string assemblyName, string typeName, int methodToken)
    {
      // Arguments are the assembly name, the type name and the method token, in that order.
      return Get(MethodSelectors.ByName("GetMethodPointer"), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, assemblyName), ValueMarshallers.String(DomainTypes.KnownTypes.ValueFactory, typeName),
        ValueMarshallers.Int(DomainTypes.KnownTypes.ValueFactory, methodToken));
    }

    [MustUseReturnValue]
    public ICallable<TValue> GetMethod(TValue methodOwnerType, int methodToken, TValue[] methodGenericArguments)
    {
      // The generic arguments are marshalled as an array whose element type is the metadata type
      // of the domain's System.Type.
      var roleFactory = DomainTypes.KnownTypes.RoleFactory;
      var mdType = DomainTypes.Type.ReifiedType.MetadataType;
      return Get(MethodSelectors.ByName("GetMethod"), ValueMarshallers.Value(methodOwnerType),
        ValueMarshallers.Int(DomainTypes.KnownTypes.ValueFactory, methodToken), ValueMarshallers.ValueArray(DomainTypes.KnownTypes.ValueFactory, roleFactory, mdType, methodGenericArguments));
    }

    [MustUseReturnValue]
    public ICallable<TValue> CreateDelegateForMethod(TValue methodOwnerType, int methodToken, TValue[] methodGenericArguments, TValue delegateType,
      TValue targetObject)
    {
      // The argument order is owner type, method token, generic-argument array, delegate type,
      // then target object.
      var factory = DomainTypes.KnownTypes.ValueFactory;
      var roleFactory = DomainTypes.KnownTypes.RoleFactory;
      var mdType = DomainTypes.Type.ReifiedType.MetadataType;
      return Get(MethodSelectors.ByName("CreateDelegateForMethod"), ValueMarshallers.Value(methodOwnerType),
        ValueMarshallers.Int(factory, methodToken), ValueMarshallers.ValueArray(factory, roleFactory, mdType, methodGenericArguments), ValueMarshallers.Value(delegateType),
        ValueMarshallers.Value(targetObject));
    }

    [MustUseReturnValue]
    public ICallable<TValue> CreateLambdaDebuggingHelperInstance()
    {
      return Get(MethodSelectors.ByName("CreateLambdaDebuggingHelperInstance"));
    }

    public ICallable<TValue> GCHandleAllocAddress(TValue obj)
    {
      // `obj` is passed to the helper unchanged.
      return Get(MethodSelectors.ByName("GCHandleAllocAddress"), ValueMarshallers.Value(obj));
    }

    public ICallable<TValue> GCHandleFreeByAddress(TValue obj)
    {
      // `obj` is passed to the helper unchanged.
      return Get(MethodSelectors.ByName("GCHandleFreeByAddress"), ValueMarshallers.Value(obj));
    }

    public ICallable<TValue> ActivatorCreateInstance(TValue obj)
    {
      // `obj` is passed to the helper unchanged.
      return Get(MethodSelectors.ByName("ActivatorCreateInstance"), ValueMarshallers.Value(obj));
    }

    public ICallable<TValue> GetValueByRef()
    {
      // Selects the helper method named "Create", not one named after this method.
      return Get(MethodSelectors.ByName("Create"));
    }
  }
}
