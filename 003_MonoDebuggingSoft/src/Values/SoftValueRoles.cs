/*
 * Gives each soft debugger value a role through which the evaluator reads it. The role factory
 * fetches the value, picks a role by its shape, and turns the runtime type into lite metadata
 * through the domains manager. Object roles see a value at one level of its type hierarchy and
 * climb through Base; array roles add element access. Reified types expose static fields and
 * properties as references that read the debuggee only when their value is fetched. Instance calls
 * go through the shared invocator, using the reference's originating frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.Utils;
using TypeSystem;

namespace Mono.Debugging.Soft.Values;

/// <summary>
/// The roles of soft values: void, null, primitives, strings, pointers, arrays and objects (structs and boxes included).
/// </summary>
[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftValueRoleFactory : IValueRoleFactory<Value>
{
  private readonly SoftDebuggerAppDomainsManager myAppDomainsManager;
  private readonly IMetadataLiteInvocator<Value> myInvocator;

  public SoftValueRoleFactory(SoftDebuggerAppDomainsManager appDomainsManager, IMetadataLiteInvocator<Value> invocator)
  {
    myAppDomainsManager = appDomainsManager;
    myInvocator = invocator;
  }

  /// <summary>
  /// Converts runtime mirror to file metadata to lite metadata on every call; nothing is cached
  /// here.
  /// </summary>
  internal IMetadataTypeLite Lite(TypeMirror type) => JetMetadataToLite.ToLite(myAppDomainsManager.GetMetadataType(type));

  public IValueRole GetPrimaryRole(IValueReference<Value> reference, IValueFetchOptions options)
  {
    var value = reference.GetValue(options);
    var type = Lite(value.Type);
    // The order of the cases matters: void is recognised by type name, then null, then the shapes.
    // A null is a PrimitiveValue holding null, so without that earlier case it would become a
    // primitive role. Anything left over, structs included, becomes an object role at the value's
    // own type.
    return value switch
    {
      _ when value.Type.FullName == "System.Void" => new VoidValueRole(type),
      _ when value.IsNull() => new NullReferenceRole<Value>(reference, type, new SoftReifiedType(value.Type, this)),
      PrimitiveValue primitive => new SoftPrimitiveRole(primitive, type),
      StringMirror text => new SoftStringRole(text, type),
      PointerValue pointer => new SoftPointerRole(reference, pointer, type, this),
      ArrayMirror array => new SoftArrayRole(reference, array, value.Type, this, myInvocator),
      _ => new SoftObjectRole(reference, value, value.Type, this, myInvocator)
    };
  }
}

public class SoftPrimitiveRole : IPrimitiveValueRole
{
  private readonly PrimitiveValue myValue;

  public SoftPrimitiveRole(PrimitiveValue value, IMetadataTypeLite type)
  {
    myValue = value;
    Type = type;
  }

  public IMetadataTypeLite Type { get; }
  public object GetPrimitive() => myValue.Value;
}

public class SoftStringRole : IStringValueRole
{
  private readonly StringMirror myValue;

  public SoftStringRole(StringMirror value, IMetadataTypeLite type)
  {
    myValue = value;
    Type = type;
  }

  public IMetadataTypeLite Type { get; }
  public int Length => myValue.Length;
  public string GetString() => myValue.Value;
  /// <summary>
  /// Copies length characters from the debuggee string, beginning at start.
  /// </summary>
  public string GetSubstring(int start, int length) => new string(myValue.GetChars(start, length));
}

public class SoftPointerRole : IPointerLikeValueRole<Value>
{
  private readonly PointerValue myValue;
  private readonly SoftValueRoleFactory myFactory;

  public SoftPointerRole(IValueReference<Value> reference, PointerValue value, IMetadataTypeLite type, SoftValueRoleFactory factory)
  {
    ValueReference = reference;
    myValue = value;
    Type = type;
    myFactory = factory;
  }

  public IMetadataTypeLite Type { get; }
  public IValueReference<Value> ValueReference { get; }
  public IReifiedType ReifiedType => new SoftReifiedType(myValue.Type, myFactory);
  public long Address => myValue.Address;
  /// <summary>
  /// By-ref types count as managed pointers; every other pointer type does not.
  /// </summary>
  public bool IsManagedPointer => myValue.Type.IsByRef;
}

/// <summary>
/// An object (or a struct, or a box) seen as one of its types: its members are those that type declares, its base the same object seen as
/// the base type.
/// </summary>
public class SoftObjectRole : ObjectValueRoleBase<Value>
{
  private readonly Value myValue;
  private readonly TypeMirror myLevel;
  private readonly SoftValueRoleFactory myFactory;
  private readonly IMetadataLiteInvocator<Value> myInvocator;

  public SoftObjectRole(IValueReference<Value> reference, Value value, TypeMirror level, SoftValueRoleFactory factory, IMetadataLiteInvocator<Value> invocator)
    : base(reference, factory.Lite(level))
  {
    myValue = value;
    myLevel = level;
    myFactory = factory;
    myInvocator = invocator;
  }

  public override IReifiedType ReifiedType => new SoftReifiedType(myLevel, myFactory);
  /// <summary>
  /// Keeps the same value and reference, viewed one level up. Gives null at a type with no base
  /// type.
  /// </summary>
  public override IObjectValueRole<Value> Base => myLevel.BaseType is { } baseType ? new SoftObjectRole(ValueReference, myValue, baseType, myFactory, myInvocator) : null;
  /// <summary>
  /// Only object mirrors have an id; structs and primitives report 0.
  /// </summary>
  public override long UniqueId => myValue is ObjectMirror target ? target.Id : 0;
  /// <summary>
  /// A boxed enum is unboxed first. The cast throws when the value is not an enum.
  /// </summary>
  public override object GetEnumValue(IValueFetchOptions options) => ((EnumMirror) (myValue is ObjectMirror boxed ? boxed.Unbox() : myValue)).Value;

  /// <summary>
  /// A struct field is read by name. An object field is found by name among the fields of this
  /// level's type mirror, and Single throws unless exactly one matches.
  /// </summary>
  protected override Value ReadField(IMetadataFieldLite field) => myValue switch
  {
    StructMirror structValue => structValue[field.Name],
    ObjectMirror target => target.GetValue(myLevel.GetFields().Single(candidate => candidate.Name == field.Name)),
    _ => throw new InvalidOperationException($"{field.Name} of a non-object")
  };

  /// <summary>
  /// Calls the method with this value as the target, using the method's own type and generic
  /// arguments. Each argument is fetched with the same options before the call.
  /// </summary>
  protected override Value Call(IValueFetchOptions options, IMetadataMethodLite method, IValueReference<Value>[] arguments) =>
    myInvocator.CallMethod(ValueReference.OriginatingFrame, options, method.OwnerType, method, method.GenericArguments, myValue, arguments.Select(argument => argument.GetValue(options)).ToArray());
}

public class SoftArrayRole : SoftObjectRole, IArrayValueRole<Value>
{
  private readonly ArrayMirror myArray;

  public SoftArrayRole(IValueReference<Value> reference, ArrayMirror array, TypeMirror type, SoftValueRoleFactory factory, IMetadataLiteInvocator<Value> invocator)
    : base(reference, array, type, factory, invocator)
  {
    myArray = array;
  }

  public void SetElement(Value value, int[] indices) => myArray[indices] = value;

  /// <summary>
  /// Yields one reference per element in flat index order. Each element is read when the sequence
  /// is enumerated, and its reference is named by its indices, e.g. [1, 2].
  /// </summary>
  public IEnumerable<IValueReference<Value>> GetElementReferences() => Enumerable.Range(0, myArray.Length).Select(index =>
  {
    var indices = Indices(index);
    return (IValueReference<Value>) new SimpleValueReference<Value>(myArray[indices], ValueReference.OriginatingFrame, ValueReference.RoleFactory, $"[{string.Join(", ", indices)}]");
  });

  /// <summary>
  /// Turns a flat index into one index per dimension, with the last dimension varying fastest, and
  /// adds each lower bound. Example: a 2 by 3 array with zero bounds and flat index 4. The last
  /// dimension gets 4 mod 3 = 1, the index becomes 4 / 3 = 1, and the first dimension gets 1 mod 2
  /// = 1, giving [1, 1].
  /// </summary>
  private int[] Indices(int index)
  {
    var indices = new int[myArray.Rank];
    for (var dimension = myArray.Rank - 1; dimension >= 0; dimension--)
    {
      indices[dimension] = index % myArray.GetLength(dimension) + myArray.GetLowerBound(dimension);
      index /= myArray.GetLength(dimension);
    }
    return indices;
  }
}

/// <summary>
/// A type of the debuggee with its static members.
/// </summary>
public class SoftReifiedType : IReifiedType<Value>
{
  private readonly TypeMirror myType;
  private readonly SoftValueRoleFactory myFactory;

  public SoftReifiedType(TypeMirror type, SoftValueRoleFactory factory)
  {
    myType = type;
    myFactory = factory;
  }

  /// <summary>
  /// Converted again on every read.
  /// </summary>
  public IMetadataTypeLite MetadataType => myFactory.Lite(myType);
  public IReifiedType Base => myType.BaseType is { } baseType ? new SoftReifiedType(baseType, myFactory) : null;
  public Value GetTypeObject(IStackFrame frame, IValueFetchOptions options) => myType.GetTypeObject();

  /// <summary>
  /// Fields are listed from lite metadata. Each is read from the mirror by name only when its
  /// reference's value is fetched.
  /// </summary>
  public IEnumerable<IValueReference> GetStaticFields(IStackFrame frame, Func<IMetadataFieldLite, bool> filter) =>
    MetadataType.GetFields().Where(field => field.IsStatic && filter(field))
      .Select(field => new StaticMemberReference(frame, myFactory, field, () => myType.GetValue(myType.GetFields().Single(candidate => candidate.Name == field.Name))));

  /// <summary>
  /// A property qualifies through a static getter. Each fetch runs the getter on the frame's
  /// thread, finding it by name among the methods with no parameters; Single throws unless exactly
  /// one matches.
  /// </summary>
  public IEnumerable<IValueReference> GetStaticProperties(IStackFrame frame, Func<IMetadataPropertyLite, bool> filter) =>
    MetadataType.GetProperties().Where(property => property.Getter is {IsStatic: true} && filter(property))
      .Select(property => new StaticMemberReference(frame, myFactory, property,
        () => myType.InvokeMethod(frame.GetSoftFrame().Thread, myType.GetMethods().Single(method => method.Name == property.Getter.Name && method.GetParameters().Length == 0), new Value[0])));

  private class StaticMemberReference : ValueReferenceBase<Value>, IMetadataEntityValueReference
  {
    /// <summary>
    /// Runs on every GetValue, so nothing is cached between fetches.
    /// </summary>
    private readonly Func<Value> myRead;

    public StaticMemberReference(IStackFrame frame, IValueRoleFactory<Value> roleFactory, IMetadataEntityLite member, Func<Value> read) : base(frame, roleFactory)
    {
      Entity = member;
      myRead = read;
    }

    public IMetadataEntityLite Entity { get; }
    public override string DefaultName => Entity.Name;
    public override Value GetValue(IValueFetchOptions options) => myRead();
  }
}
