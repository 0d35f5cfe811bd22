// Stand-in for the runtime debugging interfaces' values (JetBrains.Debugger.CorApi.ComInterop.ICorDebug*Value): a value is a place of the
// running process (an argument, a local, a field, an array element, an eval result) read and written for real, or an object on its heap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  /// <summary>
  /// A place holding a value of the type, or (heap) an object itself.
  /// </summary>
  internal sealed class Slot
  {
    private readonly Func<object> myGet;
    private readonly Action<object> mySet;

    public Slot(Type type, Func<object> get, Action<object> set = null, bool heap = false, bool handle = false)
    {
      Type = type;
      myGet = get;
      mySet = set;
      Heap = heap;
      Handle = handle;
    }

    public static Slot Of(object value, Type type)
    {
      var box = new object[] {value};
      return new Slot(type ?? value?.GetType() ?? typeof(object), () => box[0], v => box[0] = v);
    }

    public Type Type { get; }
    public bool Heap { get; }

    /// <summary>
    /// The pinning handle of a handle to a string or an array of plain values, which keeps its object at its address until it is disposed.
    /// </summary>
    public GCHandle Pin { get; set; }
    public bool Handle { get; }
    public object Value => myGet();

    /// <summary>
    /// Frees what a handle holds; null for other places.
    /// </summary>
    public Action Release { get; init; }
    public void Set(object value) => (mySet ?? throw new InvalidOperationException("The value cannot be written"))(value);
    public bool IsReference => !Heap && !Type.IsValueType;
    public Type ExactType => IsReference && !Type.IsPointer && !Type.IsByRef || Heap ? Value?.GetType() ?? Type : Type;

    public CorElementType ElementType => Heap
      ? Value is string ? CorElementType.ELEMENT_TYPE_STRING : Value is Array array ? ICorDebugType.ElementTypeOf(array.GetType()) : CorElementType.ELEMENT_TYPE_CLASS
      : ICorDebugType.ElementTypeOf(Type);

    public Type[] Views => ElementType == CorElementType.ELEMENT_TYPE_VOID ? new[] {typeof(ICorDebugValue)}
      : IsReference ? new[] {Handle ? typeof(ICorDebugHandleValue) : typeof(ICorDebugReferenceValue)}
      : Heap ? new[] {Value is string ? typeof(ICorDebugStringValue) : Value is Array ? typeof(ICorDebugArrayValue) : Value is ValueType ? typeof(ICorDebugBoxValue) : typeof(ICorDebugObjectValue)}
      : ElementType == CorElementType.ELEMENT_TYPE_VALUETYPE ? new[] {typeof(ICorDebugObjectValue), typeof(ICorDebugGenericValue)}
      : new[] {typeof(ICorDebugGenericValue)};

    /// <summary>
    /// The value as the debugger API first hands it out.
    /// </summary>
    public ICorDebugValue View() => (ICorDebugValue) Activator.CreateInstance(Views[0], BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] {this}, null);

    /// <summary>
    /// A pointer to a value of the type at the address; a null pointer holds null.
    /// </summary>
    public static unsafe Slot Pointer(Type pointeeType, ulong address)
    {
      var type = pointeeType.MakePointerType();
      return new Slot(type, () => address == 0 ? null : System.Reflection.Pointer.Box((void*) address, type));
    }

    public Slot Unboxed()
    {
      var box = Value;
      return new Slot(box.GetType(), () => box, box.CopyInto);
    }

    /// <summary>
    /// A nullable is held boxed as its value or null: its flag tells whether there is one, its value field is the value or the default.
    /// </summary>
    private Slot NullableField(FieldInfo field, Type underlying) => field.FieldType == typeof(bool)
      ? new Slot(typeof(bool), () => Value != null, value => { if (!(bool) value) Set(null); })
      : new Slot(underlying, () => Value ?? Activator.CreateInstance(underlying), Set);

    public Slot Dereference() => Type.IsByRef ? new Slot(Type.GetElementType(), myGet, mySet) : new Slot(ExactType, myGet, heap: true);

    /// <summary>
    /// A field of the object or struct; writing a struct's field writes the struct back.
    /// </summary>
    public Slot Field(FieldInfo field) => !field.IsStatic && Nullable.GetUnderlyingType(field.DeclaringType) is { } underlying ? NullableField(field, underlying) : new Slot(field.FieldType, () => field.GetValue(field.IsStatic ? null : Value), value =>
    {
      var owner = field.IsStatic ? null : Value;
      field.SetValue(owner, value);
      if (!Heap && Type.IsValueType)
        Set(owner);
    });
  }

  public class ICorDebugValue : CorDebugObject
  {
    internal ICorDebugValue(object native) : base(native)
    {
    }

    internal Slot Slot => (Slot) Native;

    public int GetType(out CorElementType type)
    {
      type = Slot.ElementType;
      return HResult.S_OK;
    }

    public CorElementType Type() => Slot.ElementType;

    public ICorDebugType GetExactType() => new ICorDebugType(Slot.ExactType);

    public int GetAddress(out ulong address)
    {
      address = 0;
      return HResult.E_NOTIMPL;
    }

    public ulong GetAddress() => throw new NotSupportedException("The in-process debuggee has no addresses of its places");

    public void SetByRefTo(ulong address, ICorDebugProcess process) => throw new NotSupportedException("The in-process debuggee has no addresses of its places");

    /// <summary>
    /// A strong handle to the object the value is or refers to; null for a value that is not on the heap.
    /// </summary>
    public ICorDebugHandleValue GetStrongHandleValue()
    {
      if (!Slot.IsReference && !Slot.Heap)
        return null;
      var target = Slot.Value;
      var pinned = target is string || target is Array array && array.GetType().GetElementType().IsPrimitive;
      var handle = GCHandle.Alloc(target, pinned ? GCHandleType.Pinned : GCHandleType.Normal);
      var slot = new Slot(Slot.IsReference ? Slot.Type : target.GetType(), () => handle.Target, handle: true) {Release = () => { if (handle.IsAllocated) handle.Free(); }};
      if (pinned)
        slot.Pin = handle;
      return new ICorDebugHandleValue(slot);
    }

    /// <summary>
    /// A primitive place is set from the raw data of its own size, so that it keeps its own type.
    /// </summary>
    public void CopyTo(ICorDebugValue destination, bool forceReferenceCopy = false)
    {
      var value = Slot.Value;
      var type = destination.Slot.Type;
      destination.Slot.Set(!destination.Slot.Heap && type.IsPrimitive && value != null && value.GetType().IsPrimitive && value.GetType() != type
        ? typeof(ICorDebugValue).GetMethod(nameof(Raw), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(value.GetType(), type).Invoke(null, new[] {value})
        : value);
    }

    private static TDestination Raw<TSource, TDestination>(TSource value)
    {
      var data = 0UL;
      Unsafe.WriteUnaligned(ref Unsafe.As<ulong, byte>(ref data), value);
      return Unsafe.ReadUnaligned<TDestination>(ref Unsafe.As<ulong, byte>(ref data));
    }

    public ICorDebugValue TryDereferenceByRef() => Slot.Type.IsByRef ? Slot.Dereference().View() : this;

    /// <summary>
    /// The object a reference refers to and the value a box holds; otherwise the value itself.
    /// </summary>
    public ICorDebugValue Unwrap() => Slot.IsReference && Slot.Value != null ? Slot.Dereference().View().Unwrap()
      : Slot.Heap && Slot.Value is ValueType ? Slot.Unboxed().View() : this;
  }

  public class ICorDebugGenericValue : ICorDebugValue
  {
    internal ICorDebugGenericValue(object native) : base(native)
    {
    }

    public object GetValue() => Slot.Value;

    public void SetValue(object value) => Slot.Set(value);

    /// <summary>
    /// Sets a primitive; a struct (an enum) is handed to the setter instead.
    /// </summary>
    public void SetValue(object value, Action<ICorDebugGenericValue> setValueTypeValue)
    {
      if (Type() == CorElementType.ELEMENT_TYPE_VALUETYPE)
        setValueTypeValue(this);
      else
        SetValue(value);
    }

    public bool IsZeros() => Equals(Slot.Value, Activator.CreateInstance(Slot.Type));

    public void FillZeros() => Slot.Set(Activator.CreateInstance(Slot.Type));

    public int ReadFromMemory(ICorDebugProcess process, long address) => HResult.E_NOTIMPL;
  }

  public class ICorDebugReferenceValue : ICorDebugValue
  {
    private readonly Func<ICorDebugValue> myPointee;

    internal ICorDebugReferenceValue(object native) : base(native)
    {
    }

    /// <summary>
    /// A pointer to the process's memory at the address; what it points to is the value the function gives, or none for null.
    /// </summary>
    protected ICorDebugReferenceValue(ICorDebugType pointeeType, ulong address, Func<ICorDebugValue> pointee) : base(Slot.Pointer(pointeeType.Type, address))
    {
      myPointee = pointee;
    }

    public bool IsNull() => !Slot.Type.IsByRef && Slot.Value == null;

    /// <summary>
    /// A pointer's address; a pinned object's own address; for any other object, its identity stands for its address.
    /// </summary>
    public unsafe int GetValue(out ulong address)
    {
      var target = Slot.Value;
      address = target switch
      {
        null => 0,
        Pointer pointer => (ulong) Pointer.Unbox(pointer),
        _ when Slot.Pin.IsAllocated => (ulong) *(IntPtr*) Unsafe.AsPointer(ref target),
        var value => (ulong) PointerOf(value)
      };
      return HResult.S_OK;
    }

    public int SetValue(ulong address)
    {
      if (address != 0)
        return HResult.E_NOTIMPL;
      Slot.Set(null);
      return HResult.S_OK;
    }

    public int Dereference(out ICorDebugValue value)
    {
      value = IsNull() ? null : myPointee != null ? myPointee() : Slot.Dereference().View();
      return value == null ? HResult.CORDBG_E_BAD_REFERENCE_VALUE : HResult.S_OK;
    }

    public ICorDebugValue Dereference() => Dereference(out var value) == HResult.S_OK ? value : throw new InvalidOperationException("Null reference (CORDBG_E_BAD_REFERENCE_VALUE)");
  }

  public class ICorDebugHandleValue : ICorDebugReferenceValue
  {
    internal ICorDebugHandleValue(object native) : base(native)
    {
    }

    /// <summary>
    /// Frees the handle, so its object may be collected again.
    /// </summary>
    public new int Dispose()
    {
      Slot.Release?.Invoke();
      return HResult.S_OK;
    }
  }

  public class ICorDebugObjectValue : ICorDebugValue
  {
    internal ICorDebugObjectValue(object native) : base(native)
    {
    }

    public int GetClass(out ICorDebugClass @class)
    {
      @class = new ICorDebugClass(ICorDebugClass.Definition(Slot.ExactType));
      return HResult.S_OK;
    }

    public int GetFieldValue(ICorDebugClass @class, uint token, out ICorDebugValue value)
    {
      var field = ICorDebugType.FieldOf(Slot.ExactType, @class.Type.Module, token);
      value = field == null ? null : Slot.Field(field).View();
      return field == null ? HResult.CORDBG_E_FIELD_NOT_AVAILABLE : HResult.S_OK;
    }
  }

  public class ICorDebugBoxValue : ICorDebugValue
  {
    internal ICorDebugBoxValue(object native) : base(native)
    {
    }

    public int GetObject(out ICorDebugObjectValue value)
    {
      value = new ICorDebugObjectValue(Slot.Unboxed());
      return HResult.S_OK;
    }
  }

  public class ICorDebugStringValue : ICorDebugValue
  {
    internal ICorDebugStringValue(object native) : base(native)
    {
    }

    private string String => (string) Slot.Value;

    public int GetLength(out uint length)
    {
      length = (uint) String.Length;
      return HResult.S_OK;
    }

    /// <summary>
    /// Copies up to the given count of characters into the buffer and tells the string's length.
    /// </summary>
    public int GetString(uint count, out uint length, IntPtr buffer)
    {
      length = (uint) String.Length;
      if (buffer != IntPtr.Zero)
        Marshal.Copy(String.ToCharArray(), 0, buffer, (int) Math.Min(count, length));
      return HResult.S_OK;
    }
  }

  public class ICorDebugArrayValue : ICorDebugValue
  {
    internal ICorDebugArrayValue(object native) : base(native)
    {
    }

    private Array Array => (Array) Slot.Value;

    public int GetCount(out uint count)
    {
      count = (uint) Array.Length;
      return HResult.S_OK;
    }

    public int GetRank(out uint rank)
    {
      rank = (uint) Array.Rank;
      return HResult.S_OK;
    }

    public int GetDimensions(uint count, uint[] dimensions)
    {
      for (var i = 0; i < count; i++)
        dimensions[i] = (uint) Array.GetLength(i);
      return HResult.S_OK;
    }

    public ICorDebugValue GetElement(params int[] indices)
    {
      var array = Array;
      if (indices.Where((index, dimension) => (uint) index >= (uint) array.GetLength(dimension)).Any())
        throw new ArgumentException("The index is outside the array's bounds (E_INVALIDARG)");
      return new Slot(array.GetType().GetElementType(), () => array.GetValue(indices), value => array.SetValue(value, indices)).View();
    }
  }

  public class ICorDebugComObjectValue : ICorDebugValue
  {
    internal ICorDebugComObjectValue(object native) : base(native)
    {
    }

    public IEnumerable<ICorDebugType> GetCachedInterfaceTypes() => Enumerable.Empty<ICorDebugType>();
  }

  internal static class ValueTypeEx
  {
    /// <summary>
    /// Writes the fields of a struct into a boxed struct of the same type.
    /// </summary>
    public static void CopyInto(this object box, object value)
    {
      foreach (var field in box.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        field.SetValue(box, field.GetValue(value));
    }
  }
}
