/*
 * Builds debuggee values and calls debuggee methods for the soft debugger, and finds the
 * debuggee's types by name. Every operation first takes the soft frame of the given stack frame
 * and works in that frame's domain. The shared domains manager turns metadata types into the
 * domain's type mirrors, and back again when method parameters are compared. The type universe
 * uses the value factory and the method invocator and hands them on, together with the role
 * factory it uses for lite views of found types.
 */
using System.Linq;
using JetBrains.Metadata.Reader.API;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using TypeSystem;

namespace Mono.Debugging.Soft.Values;

/// <summary>
/// Values made in the frame's domain.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftValueFactory : IValueFactory<Value>
{
  /// <summary>
  /// Maps a metadata type to its type mirror in a given domain; only the array creation below needs
  /// it.
  /// </summary>
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;

  public SoftValueFactory(SoftDebuggerAppDomainsManager appDomainsManager)
  {
    myAppDomainsManager = appDomainsManager;
  }

  public Value CreatePrimitive(IStackFrame frame, IValueFetchOptions options, object value) => new PrimitiveValue(value, frame.GetSoftFrame().Domain);
  public Value CreateString(IStackFrame frame, IValueFetchOptions options, string value) => frame.GetSoftFrame().Domain.CreateString(value);
  public Value CreateDecimal(IStackFrame frame, IValueFetchOptions options, decimal value) => frame.GetSoftFrame().Domain.Wrap(value);
  public Value CreateNullReference(IStackFrame frame, IValueFetchOptions options) => new PrimitiveValue(null, frame.GetSoftFrame().Domain);
  /// <summary>
  /// The type is not used, so the result is the same untyped null primitive as in the overload
  /// above.
  /// </summary>
  public Value CreateNullReference(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite type) => CreateNullReference(frame, options);

  /// <summary>
  /// The element type must be a JetMetadataTypeLite, or the cast throws InvalidCastException. The
  /// array made is one-dimensional with the given length.
  /// </summary>
  public Value CreateSzArray(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite elementType, int length) =>
    myAppDomainsManager.GetType(frame.GetSoftFrame().Domain, ((JetMetadataTypeLite) elementType).MetadataType).NewArray(length);
}

/// <summary>
/// Calls of lite methods on the debuggee's values; a constructor called without this makes a new object.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftMetadataLiteInvocator : IMetadataLiteInvocator<Value>
{
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;

  public SoftMetadataLiteInvocator(SoftDebuggerAppDomainsManager appDomainsManager)
  {
    myAppDomainsManager = appDomainsManager;
  }

  public Value CallMethod(IStackFrame frame, IValueFetchOptions options, IMetadataTypeLite constructedType, IMetadataMethodLite method, IMetadataTypeLite[] methodGenericArguments,
    Value thisObject, params Value[] arguments)
  {
    var softFrame = frame.GetSoftFrame();
    var type = myAppDomainsManager.GetType(softFrame.Domain, ((JetMetadataTypeLite) constructedType).MetadataType);
    // Full names of the lite method's parameter types, in order. A candidate method matches only
    // if its parameter types, mapped back to metadata, give the same names in the same order. For
    // example, two parameters need exactly two equal names.
    var parameters = method.Parameters.Select(parameter => parameter.Type.FullName).ToArray();
    // Return types are not compared. First throws InvalidOperationException when no method of the
    // type has the same name, staticness and parameter names.
    var target = type.GetMethods().First(candidate => candidate.Name == method.Name && candidate.IsStatic == method.IsStatic &&
                                                      candidate.GetParameters().Select(parameter => myAppDomainsManager.GetMetadataType(parameter.ParameterType).FullName).SequenceEqual(parameters));
    // An empty argument list leaves the found method as it is. Otherwise each argument becomes the
    // domain's type mirror before the method is instantiated.
    if (methodGenericArguments.Length > 0)
      target = target.MakeGenericMethod(methodGenericArguments.Select(argument => myAppDomainsManager.GetType(softFrame.Domain, ((JetMetadataTypeLite) argument).MetadataType)).ToArray());
    try
    {
      // A constructor with no this object makes a new object, and any other method with no this
      // object is called as a static method. Structs and primitives use their own invoke. Every
      // other value must be an ObjectMirror, or the cast throws InvalidCastException.
      return thisObject switch
      {
        null when method.IsConstructor => type.NewInstance(softFrame.Thread, target, arguments),
        null => type.InvokeMethod(softFrame.Thread, target, arguments),
        StructMirror structValue => structValue.InvokeMethod(softFrame.Thread, target, arguments),
        PrimitiveValue primitive => primitive.InvokeMethod(softFrame.Thread, target, arguments),
        _ => ((ObjectMirror) thisObject).InvokeMethod(softFrame.Thread, target, arguments)
      };
    }
    catch (InvocationException e)
    {
      // An exception thrown in the debuggee comes back as the interpreter's expected exception.
      // Other exceptions pass through unchanged.
      throw InterpreterErrors.ExpectedException(e);
    }
  }
}

/// <summary>
/// Types of the debuggee by assembly-qualified name, and the known types of its domain.
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftTypeUniverse : ITypeUniverse, IKnownTypesServices<Value>
{
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;
  private readonly SoftValueRoleFactory myRoleFactory;

  public SoftTypeUniverse(SoftDebuggerAppDomainsManager appDomainsManager, SoftValueRoleFactory roleFactory, SoftValueFactory valueFactory, SoftMetadataLiteInvocator invocator)
  {
    myAppDomainsManager = appDomainsManager;
    myRoleFactory = roleFactory;
    ValueFactory = valueFactory;
    Invocator = invocator;
  }

  public IValueFactory<Value> ValueFactory { get; }
  public IValueRoleFactory<Value> RoleFactory => myRoleFactory;
  public IMetadataLiteInvocator<Value> Invocator { get; }

  /// <summary>
  /// Null when no assembly of the frame's domain defines the type. Otherwise the role factory gives
  /// the lite view of the found type.
  /// </summary>
  public IMetadataTypeLite GetTypeByAssemblyQualifiedName(IStackFrame frame, IMetadataClassType typeName) => Find(frame.GetSoftFrame().Domain, typeName) is { } type ? myRoleFactory.Lite(type) : null;

  /// <summary>
  /// With no declaring assembly in the name, every assembly of the domain is searched. Otherwise
  /// only assemblies whose simple name matches are searched; version and culture are not compared.
  /// The first assembly that returns a type wins.
  /// </summary>
  private static TypeMirror Find(AppDomainMirror domain, IMetadataClassType typeName) => domain.GetAssemblies()
    .Where(assembly => typeName.Type.DeclaringAssemblyName == null || assembly.GetName().Name == typeName.Type.DeclaringAssemblyName.Name)
    .Select(assembly => assembly.GetType(typeName.FullyQualifiedName)).FirstOrDefault(type => type != null);

  /// <summary>
  /// The known types of the frame's domain.
  /// </summary>
  public IDomainKnownTypes<Value> GetDomainKnownTypes(IStackFrame frame) => new DomainKnownTypes<Value>(this, name =>
    Find(frame.GetSoftFrame().Domain, (IMetadataClassType) TypeNamesUtil.ParseTypeName(name)) is { } type ? new SoftReifiedType(type, myRoleFactory) : null);
}
