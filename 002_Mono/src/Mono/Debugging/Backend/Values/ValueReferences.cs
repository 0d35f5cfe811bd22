/*
 * Defines references: objects that know where a debuggee value comes from, its display name and
 * how to read it, and that ask a role factory what the value is. ValueReferenceBase routes
 * GetPrimaryRole through the factory with itself as argument. Its subclasses differ in how
 * GetValue reads: a held value, another role's reference, a member read or a constructor call in
 * the debuggee, and some keep the first non-null result while others read anew each time.
 * Extension methods wrap role lookups and turn a reference into a displayable value, and a
 * comparer sorts references by name.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using MetadataLite.API;
using MetadataLite.Services;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.Values.ValueReferences
{
  /// <summary>
  /// Where a value comes from (a local, a member, a call...) and how to read it.
  /// </summary>
  public interface IValueReference
  {
    string DefaultName { get; }
    IValueRole GetPrimaryRole(IValueFetchOptions options);
  }

  public interface IValueReference<TValue> : IValueReference
  {
    [CanBeNull] IStackFrame OriginatingFrame { get; }
    IValueRoleFactory<TValue> RoleFactory { get; }
    bool HasValue();
    TValue GetValue(IValueFetchOptions options);
  }

  /// <summary>
  /// A reference to a member of a type: a field, a property or a method's result.
  /// </summary>
  public interface IMetadataEntityValueReference : IValueReference
  {
    IMetadataEntityLite Entity { get; }
  }

  public enum ValueOriginKind
  {
    Value,
    Base,
    ArgumentVariable,
    LocalVariable,
    This,
    ReturnValue
  }

  public static class ValueReferenceEx
  {
    /// <summary>
    /// These use an as-cast, so a value of another role gives null, but an exception from
    /// GetPrimaryRole still propagates, unlike in AsObjectNoThrow.
    /// </summary>
    [CanBeNull] public static IObjectValueRole AsObjectSafe(this IValueReference reference, IValueFetchOptions options) => reference.GetPrimaryRole(options) as IObjectValueRole;
    [CanBeNull] public static IStringValueRole AsStringSafe(this IValueReference reference, IValueFetchOptions options) => reference.GetPrimaryRole(options) as IStringValueRole;
    /// <summary>
    /// Tests the non-generic NullReferenceRole, so it works for a reference of any value type.
    /// </summary>
    public static bool IsNull(this IValueReference reference, IValueFetchOptions options) => reference.GetPrimaryRole(options) is NullReferenceRole;

    /// <summary>
    /// The object role of the reference's value; null where the value is no object or cannot be read.
    /// </summary>
    [CanBeNull]
    public static IObjectValueRole<TValue> AsObjectNoThrow<TValue>(this IValueReference<TValue> reference, IValueFetchOptions options) where TValue : class
    {
      try
      {
        return reference.GetPrimaryRole(options) as IObjectValueRole<TValue>;
      }
      catch (Exception)
      {
        // Any exception, not only an evaluator failure, becomes null, so a caller cannot tell a
        // failed read from a value that is no object.
        return null;
      }
    }
    public static bool HasFrame<TValue>(this IValueReference<TValue> reference) => reference.OriginatingFrame != null;

    /// <summary>
    /// When the role has another type, throws InvalidOperationException naming the reference and
    /// the expected role type, e.g. "x is not IStringValueRole".
    /// </summary>
    public static TRole GetExactPrimaryRole<TRole>(this IValueReference reference, IValueFetchOptions options) where TRole : class, IValueRole =>
      reference.GetPrimaryRole(options) as TRole ?? throw new InvalidOperationException($"{reference.DefaultName} is not {typeof(TRole).Name}");

    /// <summary>
    /// Each call wraps the reference in a new ReferenceBasedValue; nothing is cached.
    /// </summary>
    public static IValue<TValue> ToValue<TValue>(this IValueReference<TValue> reference, IValueServicesFacade<TValue> services) where TValue : class =>
      new ReferenceBasedValue<TValue>(reference, services);
  }

  public abstract class ValueReferenceBase<TValue> : IValueReference<TValue>
  {
    protected ValueReferenceBase(IStackFrame originatingFrame, IValueRoleFactory<TValue> roleFactory)
    {
      OriginatingFrame = originatingFrame;
      RoleFactory = roleFactory;
    }

    public abstract string DefaultName { get; }
    public IStackFrame OriginatingFrame { get; }
    public IValueRoleFactory<TValue> RoleFactory { get; }
    public virtual bool HasValue() => true;
    public abstract TValue GetValue(IValueFetchOptions options);
    /// <summary>
    /// Passes this reference to the factory, which decides the role; subclasses that already know
    /// their role override this.
    /// </summary>
    public virtual IValueRole GetPrimaryRole(IValueFetchOptions options) => RoleFactory.GetPrimaryRole(this, options);
    public override string ToString() => DefaultName;
  }

  /// <summary>
  /// A value that is already at hand.
  /// </summary>
  public class SimpleValueReference<TValue> : ValueReferenceBase<TValue> where TValue : class
  {
    private readonly TValue myValue;

    public SimpleValueReference(TValue value, IStackFrame frame, IValueRoleFactory<TValue> roleFactory, string name = "value") : base(frame, roleFactory)
    {
      myValue = value;
      DefaultName = name;
    }

    public override string DefaultName { get; }
    /// <summary>
    /// Returns the value given at construction on every read, including a null one.
    /// </summary>
    public override TValue GetValue(IValueFetchOptions options) => myValue;
  }

  /// <summary>
  /// An object seen through one of its roles, e.g. as its base type.
  /// </summary>
  public class ConcreteObjectRoleReference<TValue> : ValueReferenceBase<TValue> where TValue : class
  {
    private readonly IObjectValueRole<TValue> myRole;

    /// <summary>
    /// Frame and role factory come from the role's own reference, so this reference reads in the
    /// same context as the object it wraps.
    /// </summary>
    public ConcreteObjectRoleReference(IObjectValueRole<TValue> role, string name, bool hasValue, ValueOriginKind originKind)
      : base(role.ValueReference.OriginatingFrame, role.ValueReference.RoleFactory)
    {
      myRole = role;
      DefaultName = name;
      OriginKind = originKind;
      myHasValue = hasValue;
    }

    private readonly bool myHasValue;
    public override string DefaultName { get; }
    public ValueOriginKind OriginKind { get; }
    /// <summary>
    /// Reports whatever the creator passed, not whether a value can actually be read.
    /// </summary>
    public override bool HasValue() => myHasValue;
    public override TValue GetValue(IValueFetchOptions options) => myRole.ValueReference.GetValue(options);
    /// <summary>
    /// Returns the fixed role given at construction instead of asking the factory, so the object
    /// stays seen as that type, e.g. its base, whatever its runtime type.
    /// </summary>
    public override IValueRole GetPrimaryRole(IValueFetchOptions options) => myRole;
  }

  /// <summary>
  /// A member of an instance read through the role factory's member reader.
  /// </summary>
  public abstract class InstanceMemberValueReference<TValue> : ValueReferenceBase<TValue>, IMetadataEntityValueReference where TValue : class
  {
    /// <summary>
    /// Frame and role factory come from the owner's reference, so a member is read in the same
    /// frame as its object.
    /// </summary>
    protected InstanceMemberValueReference(IObjectValueRole<TValue> owner) : base(owner.ValueReference.OriginatingFrame, owner.ValueReference.RoleFactory)
    {
      Owner = owner;
    }

    public IObjectValueRole<TValue> Owner { get; }
    public abstract IMetadataEntityLite Entity { get; }
  }

  /// <summary>
  /// A property of an instance.
  /// </summary>
  public class InstancePropertyValueReference<TValue> : InstanceMemberValueReference<TValue> where TValue : class
  {
    private readonly Func<IValueFetchOptions, TValue> myRead;

    public InstancePropertyValueReference(IObjectValueRole<TValue> owner, IMetadataPropertyLite property, Func<IValueFetchOptions, TValue> read) : base(owner)
    {
      Property = property;
      myRead = read;
    }

    public IMetadataPropertyLite Property { get; }
    public override IMetadataEntityLite Entity => Property;
    public override string DefaultName => Property.Name;

    /// <summary>
    /// The getter runs once; the reference keeps what it gave.
    /// </summary>
    public override TValue GetValue(IValueFetchOptions options) => myValue ??= myRead(options);

    /// <summary>
    /// Holds the getter's result after the first non-null read; a null result is not kept, so the
    /// getter runs again on the next read.
    /// </summary>
    private TValue myValue;
  }

  public class InstanceFieldValueReference<TValue> : InstanceMemberValueReference<TValue> where TValue : class
  {
    private readonly Func<IValueFetchOptions, TValue> myRead;

    public InstanceFieldValueReference(IObjectValueRole<TValue> owner, IMetadataFieldLite field, Func<IValueFetchOptions, TValue> read) : base(owner)
    {
      Field = field;
      myRead = read;
    }

    public IMetadataFieldLite Field { get; }
    public override IMetadataEntityLite Entity => Field;
    public override string DefaultName => Field.Name;
    /// <summary>
    /// Reads through the delegate on every call, so a field reference shows the field's current
    /// value, unlike the property reference.
    /// </summary>
    public override TValue GetValue(IValueFetchOptions options) => myRead(options);
  }

  /// <summary>
  /// A member of a base type that a member of a derived type hides; shown with the base type's name.
  /// </summary>
  public class HiddenBaseMemberReferenceDecorator<TValue> : ValueReferenceBase<TValue>
  {
    private readonly IValueReference<TValue> myReference;

    public HiddenBaseMemberReferenceDecorator(IValueReference<TValue> reference, IMetadataTypeLite declaringType) : base(reference.OriginatingFrame, reference.RoleFactory)
    {
      myReference = reference;
      DeclaringType = declaringType;
    }

    public IMetadataTypeLite DeclaringType { get; }
    /// <summary>
    /// Adds the declaring type's name, so a field Value declared in Node shows as "Value (Node)".
    /// </summary>
    public override string DefaultName => $"{myReference.DefaultName} ({DeclaringType.Name})";
    public override bool HasValue() => myReference.HasValue();
    public override TValue GetValue(IValueFetchOptions options) => myReference.GetValue(options);
    /// <summary>
    /// Everything but the name passes straight to the wrapped reference.
    /// </summary>
    public override IValueRole GetPrimaryRole(IValueFetchOptions options) => myReference.GetPrimaryRole(options);
  }

  /// <summary>
  /// The proxy object of a DebuggerTypeProxy, created in the debuggee from the original value on first read.
  /// </summary>
  public class DebuggerTypeProxyValueReference<TValue> : ValueReferenceBase<TValue> where TValue : class
  {
    private readonly IMetadataTypeLite myProxyType;
    private readonly IMetadataMethodLite myConstructor;
    private readonly IValueReference<TValue> myOriginal;
    private readonly IMetadataLiteInvocator<TValue> myInvocator;
    /// <summary>
    /// Null until the proxy has been created.
    /// </summary>
    private TValue myProxy;

    public DebuggerTypeProxyValueReference(IMetadataTypeLite proxyType, IMetadataMethodLite constructor, IValueReference<TValue> original,
      IValueServicesFacade<TValue> valueServices, IMetadataLiteInvocator<TValue> invocator) : base(original.OriginatingFrame, valueServices.RoleFactory)
    {
      myProxyType = proxyType;
      myConstructor = constructor;
      myOriginal = original;
      myInvocator = invocator;
    }

    public override string DefaultName => myOriginal.DefaultName;

    /// <summary>
    /// On the first read, evaluates the original value and passes it as the only argument to the
    /// proxy type's constructor, with no type arguments. The result is kept, so later reads neither
    /// read the original nor construct again, though a null result is not kept.
    /// </summary>
    public override TValue GetValue(IValueFetchOptions options) =>
      myProxy ??= myInvocator.CallMethod(OriginatingFrame, options, myProxyType, myConstructor, Array.Empty<IMetadataTypeLite>(), null, myOriginal.GetValue(options));
  }

  public class ByNameReferenceComparer<TValue> : IComparer<IValueReference<TValue>>
  {
    public static readonly ByNameReferenceComparer<TValue> Instance = new ByNameReferenceComparer<TValue>();

    /// <summary>
    /// Compares names ordinally, so "Count" sorts before "count", since 'C' is 67 and 'c' is 99. A
    /// null reference or name sorts before any non-null name.
    /// </summary>
    public int Compare(IValueReference<TValue> x, IValueReference<TValue> y) => string.CompareOrdinal(x?.DefaultName, y?.DefaultName);
  }
}
