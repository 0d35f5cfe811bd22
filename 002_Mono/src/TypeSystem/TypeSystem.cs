/*
 * Lets host code call static methods of debuggee types that are known by name. A known type asks
 * its domain for its reified type on first use and caches it. Get returns a callable that does
 * nothing until it is invoked. On each invocation it picks a fitting static method, makes each
 * host argument into a debuggee value in the given frame, and calls the method through the
 * domain's invocator. Each marshaller carries the parameter type name used to pick the method, and
 * a null name accepts any parameter type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using Marshallable;
using MetadataLite.API;
using MetadataLite.Services;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using TypeSystem;
using TypeSystem.KnownTypes.Predefined;

namespace TypeSystem
{
  /// <summary>
  /// A metadata type bound to its runtime type in the debuggee.
  /// </summary>
  public interface IReifiedType
  {
    IMetadataTypeLite MetadataType { get; }
    [CanBeNull] IReifiedType Base { get; }
    IEnumerable<IValueReference> GetStaticProperties(IStackFrame frame, Func<IMetadataPropertyLite, bool> filter);
    IEnumerable<IValueReference> GetStaticFields(IStackFrame frame, Func<IMetadataFieldLite, bool> filter);
  }

  public interface IReifiedType<TValue> : IReifiedType where TValue : class
  {
    TValue GetTypeObject(IStackFrame frame, IValueFetchOptions options);
  }

  /// <summary>
  /// The types loaded in the debuggee, found by name.
  /// </summary>
  public interface ITypeUniverse
  {
    [CanBeNull] IMetadataTypeLite GetTypeByAssemblyQualifiedName(IStackFrame frame, IMetadataClassType typeName);
  }

  /// <summary>
  /// A call that is made when it is invoked.
  /// </summary>
  public interface ICallable<TValue> where TValue : class
  {
    TValue Invoke(IStackFrame frame, IValueFetchOptions options);
  }

  /// <summary>
  /// The services of one application domain of the debuggee that known types call through.
  /// </summary>
  public interface IKnownTypesServices<TValue> where TValue : class
  {
    IValueFactory<TValue> ValueFactory { get; }
    IValueRoleFactory<TValue> RoleFactory { get; }
    IMetadataLiteInvocator<TValue> Invocator { get; }
  }

  public interface IDomainKnownTypes<TValue> where TValue : class
  {
    IKnownTypesServices<TValue> KnownTypes { get; }
    SystemTypeType<TValue> Type { get; }
    IReifiedType<TValue> GetReifiedType(string assemblyQualifiedName);
  }

  /// <summary>
  /// A type of the debuggee known by name, whose static methods are called with marshalled arguments.
  /// </summary>
  public abstract class KnownTypeBase<TValue> where TValue : class
  {
    private IReifiedType<TValue> myReifiedType;

    protected KnownTypeBase(string typeName, IDomainKnownTypes<TValue> domainTypes)
    {
      TypeName = typeName;
      DomainTypes = domainTypes;
    }

    public string TypeName { get; }
    public IDomainKnownTypes<TValue> DomainTypes { get; }
    /// <summary>
    /// Resolved on first read and then cached. Because the check is for null, a resolver that
    /// returns null is asked again on every read.
    /// </summary>
    public IReifiedType<TValue> ReifiedType => myReifiedType ??= DomainTypes.GetReifiedType(TypeName);

    /// <summary>
    /// The static method chosen by the selector among those whose parameters take the marshalled arguments.
    /// </summary>
    protected ICallable<TValue> Get(Func<IMetadataMethodLite, bool> selector, params IValueMarshaller<TValue>[] arguments) => new Callable(this, selector, arguments);

    /// <summary>
    /// Keeps the selector and marshallers as given. Method lookup and marshalling both wait until
    /// Invoke and are repeated on every call.
    /// </summary>
    private class Callable : ICallable<TValue>
    {
      private readonly KnownTypeBase<TValue> myType;
      private readonly Func<IMetadataMethodLite, bool> mySelector;
      private readonly IValueMarshaller<TValue>[] myArguments;

      public Callable(KnownTypeBase<TValue> type, Func<IMetadataMethodLite, bool> selector, IValueMarshaller<TValue>[] arguments)
      {
        myType = type;
        mySelector = selector;
        myArguments = arguments;
      }

      public TValue Invoke(IStackFrame frame, IValueFetchOptions options)
      {
        var metadataType = myType.ReifiedType.MetadataType;
        // A method fits when it is static, the selector accepts it, and it has exactly one
        // parameter per marshaller. Each marshaller's type name must also be null or equal that
        // parameter's full type name, position by position. Example: Int then String marshallers
        // fit (System.Int32, System.String) but not (System.String, System.Int32). The first fit
        // in GetMethods order wins, which decides between overloads that differ only where a
        // marshaller has a null name.
        var method = metadataType.GetMethods().FirstOrDefault(candidate => candidate.IsStatic && mySelector(candidate) && candidate.Parameters.Length == myArguments.Length &&
                                                                           candidate.Parameters.Zip(myArguments, (parameter, argument) => argument.ParameterTypeName == null || argument.ParameterTypeName == parameter.Type.FullName).All(match => match))
                     ?? throw new MissingMethodException($"No method of {metadataType.FullName} takes ({string.Join(", ", myArguments.Select(argument => argument.ParameterTypeName))})");
        var domain = myType.DomainTypes;
        // Arguments are marshalled only after a method is found, so a missing method creates no
        // debuggee values. Marshalling runs in argument order.
        var values = myArguments.Select(argument => argument.Marshal(domain, frame, options)).ToArray();
        // No generic arguments and a null target are passed, because only static, non-generic
        // calls are chosen above.
        return domain.KnownTypes.Invocator.CallMethod(frame, options, metadataType, method, Array.Empty<IMetadataTypeLite>(), null, values);
      }
    }
  }
}

namespace Marshallable
{
  /// <summary>
  /// A host value made into a debuggee value when a known type's method is called; the parameter type it fits, or null for any.
  /// </summary>
  public interface IValueMarshaller<TValue> where TValue : class
  {
    [CanBeNull] string ParameterTypeName { get; }
    TValue Marshal(IDomainKnownTypes<TValue> domain, IStackFrame frame, IValueFetchOptions options);
  }

  public static class ValueMarshallers
  {
    /// <summary>
    /// Passes an existing debuggee value through unchanged. Its null type name lets it fill a
    /// parameter of any type.
    /// </summary>
    public static IValueMarshaller<TValue> Value<TValue>(TValue value) where TValue : class => new Marshaller<TValue>(null, (_, _, _) => value);
    /// <summary>
    /// The fixed names System.Int32 and System.Int64 let Int and Long pick different overloads of
    /// the same method.
    /// </summary>
    public static IValueMarshaller<TValue> Int<TValue>(IValueFactory<TValue> factory, int value) where TValue : class => Primitive(factory, "System.Int32", value);
    public static IValueMarshaller<TValue> Long<TValue>(IValueFactory<TValue> factory, long value) where TValue : class => Primitive(factory, "System.Int64", value);

    public static IValueMarshaller<TValue> String<TValue>(IValueFactory<TValue> factory, string value) where TValue : class =>
      new Marshaller<TValue>("System.String", (_, frame, options) => factory.CreateString(frame, options, value));

    /// <summary>
    /// The System.Type object is fetched again from the reified type on each marshal.
    /// </summary>
    public static IValueMarshaller<TValue> TypeObjectValue<TValue>(IValueFactory<TValue> factory, IReifiedType<TValue> type) where TValue : class =>
      new Marshaller<TValue>("System.Type", (_, frame, options) => type.GetTypeObject(frame, options));

    /// <summary>
    /// Builds a new System.Byte[] in the debuggee on each marshal, making each byte a primitive
    /// first. The element type is resolved by name through the domain passed to Marshal, not
    /// through a captured one.
    /// </summary>
    public static IValueMarshaller<TValue> ByteArray<TValue>(IValueFactory<TValue> factory, byte[] bytes) where TValue : class =>
      new Marshaller<TValue>("System.Byte[]", (domain, frame, options) => factory.CreateArray(frame, options, domain.KnownTypes.RoleFactory, domain.GetReifiedType("System.Byte").MetadataType,
        bytes.Select(b => factory.CreatePrimitive(frame, options, b)).ToArray()));

    /// <summary>
    /// The name is the element type's full name with [] appended, e.g. System.String gives
    /// System.String[]. The values are already debuggee values and go into a new array.
    /// </summary>
    public static IValueMarshaller<TValue> ValueArray<TValue>(IValueFactory<TValue> factory, IValueRoleFactory<TValue> roleFactory, IMetadataTypeLite elementType, TValue[] values) where TValue : class =>
      new Marshaller<TValue>(elementType.FullName + "[]", (_, frame, options) => factory.CreateArray(frame, options, roleFactory, elementType, values));

    private static IValueMarshaller<TValue> Primitive<TValue>(IValueFactory<TValue> factory, string typeName, object value) where TValue : class =>
      new Marshaller<TValue>(typeName, (_, frame, options) => factory.CreatePrimitive(frame, options, value));

    private class Marshaller<TValue> : IValueMarshaller<TValue> where TValue : class
    {
      /// <summary>
      /// Runs on every Marshal call; nothing is cached between calls.
      /// </summary>
      private readonly Func<IDomainKnownTypes<TValue>, IStackFrame, IValueFetchOptions, TValue> myMarshal;

      public Marshaller(string parameterTypeName, Func<IDomainKnownTypes<TValue>, IStackFrame, IValueFetchOptions, TValue> marshal)
      {
        ParameterTypeName = parameterTypeName;
        myMarshal = marshal;
      }

      public string ParameterTypeName { get; }
      public TValue Marshal(IDomainKnownTypes<TValue> domain, IStackFrame frame, IValueFetchOptions options) => myMarshal(domain, frame, options);
    }
  }
}
