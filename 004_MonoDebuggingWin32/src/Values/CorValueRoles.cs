/*
 * Gives each debuggee value a role, the view the value renderer reads it through. GetPrimaryRole
 * reads the value behind a reference, then chooses a role by element type: void, pointer, null,
 * primitive, string, array or object. A chain of references and one box are passed through first,
 * and pointers are left as they are. Every role keeps the factory. The factory turns runtime types
 * into lite metadata types, and it holds the invocator that object roles call methods through. An
 * object role sees one object at one type level, and its Base is the same value at the base type.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using JetBrains.Util.Interop;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Values
{
  /// <summary>
  /// The roles of ICorDebug values: void, null, primitives, strings, pointers, arrays and objects (structs and boxes included). A reference
  /// and a box are seen through to what they hold.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorValueRoleFactory : IValueRoleFactory<ICorValue>
  {
    public CorValueRoleFactory(CorDebuggerSession session, IMetadataLiteInvocator<ICorValue> invocator)
    {
      Session = session;
      Invocator = invocator;
    }

    public CorDebuggerSession Session { get; }
    public IMetadataLiteInvocator<ICorValue> Invocator { get; }

    /// <summary>
    /// Goes from the runtime type to its module's metadata type and then to the lite form, so it
    /// fails for a type whose module has no metadata.
    /// </summary>
    internal IMetadataTypeLite Lite(ICorDebugType type) => CorMetadataUtil.GetMetadataType(type, Session).ToLite();

    internal CorReifiedType Reified(ICorDebugType type) => new CorReifiedType(type, Lite(type));

    /// <summary>
    /// A value read before stands for the debuggee's value while the debuggee still answers for it.
    /// </summary>
    public bool IsValid(ICorValue value) => value?.Value != null && value.Value.GetType(out CorElementType _) == 0;

    /// <summary>
    /// The pointer check comes before dereferencing because an unmanaged pointer is also an
    /// ICorDebugReferenceValue. A zero pointer would otherwise pass the IsNull test below and be
    /// shown as a null reference.
    /// </summary>
    public IValueRole GetPrimaryRole(IValueReference<ICorValue> reference, IValueFetchOptions options)
    {
      var value = reference.GetValue(options).Value;
      if (value.Type() == CorElementType.ELEMENT_TYPE_VOID)
        return new VoidValueRole(Lite(value.GetExactType()));
      if (value.Type() == CorElementType.ELEMENT_TYPE_PTR)
        return new CorPointerRole(reference, value.QIStrong<ICorDebugReferenceValue>(), this);
      // After Dereference, a non-null reference has been followed and unboxed, and a null one
      // comes back unchanged, so the IsNull test only catches nulls.
      var real = Dereference(value);
      if (real.QI<ICorDebugReferenceValue>() is { } nullReference && nullReference.IsNull())
        return new NullReferenceRole<ICorValue>(reference, Lite(value.GetExactType()), Reified(value.GetExactType()));
      var type = real.GetExactType();
      // BOOLEAN through R8 covers bool, char, the 8- to 64-bit integers, float and double.
      // Together with native int and uint, these are read as raw values. Value types, classes and
      // generic instances all fall to the object role.
      return real.Type() switch
      {
        var primitive when primitive is >= CorElementType.ELEMENT_TYPE_BOOLEAN and <= CorElementType.ELEMENT_TYPE_R8 or CorElementType.ELEMENT_TYPE_I or CorElementType.ELEMENT_TYPE_U =>
          new CorPrimitiveRole(real.QIStrong<ICorDebugGenericValue>(), Lite(type)),
        CorElementType.ELEMENT_TYPE_STRING => new CorStringRole(reference, real.QIStrong<ICorDebugStringValue>(), this),
        CorElementType.ELEMENT_TYPE_SZARRAY or CorElementType.ELEMENT_TYPE_ARRAY => new CorArrayRole(reference, real.QIStrong<ICorDebugArrayValue>(), type, this),
        _ => new CorObjectRole(reference, real, type, this)
      };
    }

    /// <summary>
    /// The value a by-ref or reference leads to, unboxed; a null reference stays as it is, a pointer is not followed.
    /// </summary>
    internal static ICorDebugValue Dereference(ICorDebugValue value)
    {
      // Follows by-refs and object references one after another until it reaches a non-reference
      // or a null. A pointer stops the loop, so it is never read through.
      while (value.Type() != CorElementType.ELEMENT_TYPE_PTR && value.QI<ICorDebugReferenceValue>() is { } reference && !reference.IsNull())
        value = reference.Dereference();
      // Only one box is opened. A boxed int, for example, gives back the int's object value.
      if (value.QI<ICorDebugBoxValue>() is { } box)
      {
        HResultsEx.AssertSucceeded(box.GetObject(out var boxed), "ICorDebugBoxValue.GetObject");
        return boxed;
      }
      return value;
    }
  }

  /// <summary>
  /// A primitive shown by its value. Each GetPrimitive reads through the generic value that was
  /// kept when the role was made.
  /// </summary>
  public class CorPrimitiveRole : IPrimitiveValueRole
  {
    private readonly ICorDebugGenericValue myValue;

    public CorPrimitiveRole(ICorDebugGenericValue value, IMetadataTypeLite type)
    {
      myValue = value;
      Type = type;
    }

    public IMetadataTypeLite Type { get; }
    public object GetPrimitive() => myValue.GetValue();
  }

  /// <summary>
  /// A role over one value, of the value's exact type.
  /// </summary>
  public abstract class CorValueRole<T> : IValueRole<ICorValue> where T : ICorDebugValue
  {
    private readonly CorValueRoleFactory myFactory;

    protected CorValueRole(IValueReference<ICorValue> reference, T value, CorValueRoleFactory factory)
    {
      ValueReference = reference;
      Value = value;
      myFactory = factory;
      // Type is fixed when the role is built. ReifiedType asks for the exact type again on every
      // access.
      Type = factory.Lite(value.GetExactType());
    }

    protected T Value { get; }
    public IMetadataTypeLite Type { get; }
    public IValueReference<ICorValue> ValueReference { get; }
    public global::TypeSystem.IReifiedType ReifiedType => myFactory.Reified(Value.GetExactType());
  }

  public class CorStringRole : CorValueRole<ICorDebugStringValue>, IStringValueRole<ICorValue>
  {
    public CorStringRole(IValueReference<ICorValue> reference, ICorDebugStringValue value, CorValueRoleFactory factory) : base(reference, value, factory)
    {
    }

    public int Length
    {
      get
      {
        // Read from the debuggee on each access. The unsigned length is cast to int.
        HResultsEx.AssertSucceeded(Value.GetLength(out var length), "ICorDebugStringValue.GetLength");
        return (int) length;
      }
    }

    public string GetString() => LpwstrHelper.GetString(Value.GetString, "ICorDebugStringValue.GetString", false);

    /// <summary>
    /// Reads the whole string and then cuts it, so a start or length outside the string throws from
    /// Substring.
    /// </summary>
    public string GetSubstring(int start, int length) => GetString().Substring(start, length);
  }

  public class CorPointerRole : CorValueRole<ICorDebugReferenceValue>, IPointerLikeValueRole<ICorValue>
  {
    public CorPointerRole(IValueReference<ICorValue> reference, ICorDebugReferenceValue value, CorValueRoleFactory factory) : base(reference, value, factory)
    {
    }

    public long Address
    {
      get
      {
        // The unsigned address is cast to long, so an address above long.MaxValue comes out
        // negative.
        HResultsEx.AssertSucceeded(Value.GetValue(out var address), "ICorDebugReferenceValue.GetValue");
        return (long) address;
      }
    }

    /// <summary>
    /// True for a by-ref and false for an unmanaged pointer.
    /// </summary>
    public bool IsManagedPointer => Value.Type() == CorElementType.ELEMENT_TYPE_BYREF;
  }

  /// <summary>
  /// An object (or a struct, or a box) seen as one of its types: its members are those that type declares, its base the same object seen as
  /// the base type.
  /// </summary>
  public class CorObjectRole : ObjectValueRoleBase<ICorValue>
  {
    private readonly ICorDebugValue myValue;
    /// <summary>
    /// The type the object is seen as. Base roles share myValue and differ only in this level.
    /// </summary>
    private readonly ICorDebugType myLevel;
    private readonly CorValueRoleFactory myFactory;

    public CorObjectRole(IValueReference<ICorValue> reference, ICorDebugValue value, ICorDebugType level, CorValueRoleFactory factory) : base(reference, factory.Lite(level))
    {
      myValue = value;
      myLevel = level;
      myFactory = factory;
    }

    /// <summary>
    /// Built from the level rather than the exact type, so a base role reports its base type.
    /// </summary>
    public override global::TypeSystem.IReifiedType ReifiedType => new CorReifiedType(myLevel, Type);

    public override IObjectValueRole<ICorValue> Base
    {
      get
      {
        HResultsEx.AssertSucceeded(myLevel.GetBase(out var baseType), "ICorDebugType.GetBase");
        // A null base ends the chain, for example above System.Object. Each access builds a new
        // role.
        return baseType == null ? null : new CorObjectRole(ValueReference, myValue, baseType, myFactory);
      }
    }

    /// <summary>
    /// The address that the value's strong handle gives, or 0 where there is no handle or reading
    /// it fails.
    /// </summary>
    public override long UniqueId => myValue.GetStrongHandleValue() is { } handle && handle.GetValue(out var address) == 0 ? (long) address : 0;

    public override object GetEnumValue(IValueFetchOptions options)
    {
      // An enum's one instance field holds its underlying value. First throws if the type has no
      // instance field.
      var field = Type.GetFields().First(candidate => !candidate.IsStatic);
      return CorValueRoleFactory.Dereference(Read(field)).QIStrong<ICorDebugGenericValue>().GetValue();
    }

    private ICorDebugValue Read(IMetadataFieldLite field)
    {
      // Works only on values that give an ICorDebugObjectValue.
      var objectValue = myValue.QIStrong<ICorDebugObjectValue>();
      var token = ((JetFieldLite) field).Field.Token.Value;
      // Passing the class of this level lets a field be read as declared at the level this role
      // shows.
      HResultsEx.AssertSucceeded(objectValue.GetFieldValue(myLevel.GetClass(), token, out var fieldValue), $"ICorDebugObjectValue.GetFieldValue({field.Name})");
      return fieldValue;
    }

    protected override ICorValue ReadField(IMetadataFieldLite field) => SimpleCorValue.Create(Read(field));

    /// <summary>
    /// This is the reference's own value, not the dereferenced one. The arguments are read under
    /// the same fetch options.
    /// </summary>
    protected override ICorValue Call(IValueFetchOptions options, IMetadataMethodLite method, IValueReference<ICorValue>[] arguments) =>
      myFactory.Invocator.CallMethod(ValueReference.OriginatingFrame, options, method.OwnerType, method, method.GenericArguments, ValueReference.GetValue(options),
        arguments.Select(argument => argument.GetValue(options)).ToArray());
  }

  /// <summary>
  /// An array is also an object role at the array's type, so its object members stay reachable.
  /// </summary>
  public class CorArrayRole : CorObjectRole, IArrayValueRole<ICorValue>
  {
    private readonly ICorDebugArrayValue myArray;

    public CorArrayRole(IValueReference<ICorValue> reference, ICorDebugArrayValue array, ICorDebugType type, CorValueRoleFactory factory) : base(reference, array, type, factory)
    {
      myArray = array;
    }

    /// <summary>
    /// Copies the given value into the element's place in the debuggee.
    /// </summary>
    public void SetElement(ICorValue value, int[] indices) => value.Value.CopyTo(myArray.GetElement(indices));

    /// <summary>
    /// Lazy: rank, count and dimensions are read on the first step. With a count of 0 the loop
    /// never divides by a zero dimension.
    /// </summary>
    public IEnumerable<IValueReference<ICorValue>> GetElementReferences()
    {
      HResultsEx.AssertSucceeded(myArray.GetRank(out var rank), "ICorDebugArrayValue.GetRank");
      HResultsEx.AssertSucceeded(myArray.GetCount(out var count), "ICorDebugArrayValue.GetCount");
      var dimensions = new uint[rank];
      HResultsEx.AssertSucceeded(myArray.GetDimensions(rank, dimensions), "ICorDebugArrayValue.GetDimensions");
      for (var index = 0; index < count; index++)
      {
        var indices = new int[rank];
        // Turns the flat index into indices with the last dimension varying fastest. With
        // dimensions [2, 3] and index 4: 4 % 3 = 1, rest 1; then 1 % 2 = 1, giving [1, 1].
        for (int dimension = (int) rank - 1, rest = index; dimension >= 0; rest /= (int) dimensions[dimension], dimension--)
          indices[dimension] = rest % (int) dimensions[dimension];
        // Each element is named by its indices, such as "[1, 1]", and shares the array's frame and
        // role factory.
        yield return new SimpleValueReference<ICorValue>(SimpleCorValue.Create(myArray.GetElement(indices)), ValueReference.OriginatingFrame, ValueReference.RoleFactory,
          $"[{string.Join(", ", indices)}]");
      }
    }
  }
}
