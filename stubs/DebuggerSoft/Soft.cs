// Stand-in for the soft debugger's wire to a Mono debuggee (Mono.Debugger.Soft): the debuggee is the running process itself. A value wraps a
// real object or primitive; types, methods and fields are those of the loaded assemblies (reflection); a frame is given as a method, an IL
// offset, its this, arguments and locals; an invoke runs the real method; events are raised for the requests a test enables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Mono.Debugger.Soft
{
  public class VirtualMachine
  {
    private readonly List<EventRequest> myRequests = new List<EventRequest>();

    public VirtualMachine()
    {
      RootDomain = new AppDomainMirror(this);
      AppDomain.CurrentDomain.AssemblyLoad += (_, args) => RaiseTypeLoads(args.LoadedAssembly);
    }

    public AppDomainMirror RootDomain { get; }

    /// <summary>
    /// Raised for each event of an enabled request.
    /// </summary>
    public event Action<Event> EventReceived;

    public TypeLoadEventRequest CreateTypeLoadRequest() => Add(new TypeLoadEventRequest(this));
    public BreakpointEventRequest CreateBreakpointRequest(MethodMirror method, long ilOffset) => Add(new BreakpointEventRequest(this, method, ilOffset));

    private T Add<T>(T request) where T : EventRequest
    {
      lock (myRequests)
        myRequests.Add(request);
      return request;
    }

    private IEnumerable<T> Enabled<T>() where T : EventRequest
    {
      lock (myRequests)
        return myRequests.OfType<T>().Where(request => request.Enabled).ToList();
    }

    private void RaiseTypeLoads(Assembly assembly)
    {
      // Every type in a newly loaded assembly that passes the filter is reported together when the
      // assembly loads, whereas a Mono debuggee reports each type as its runtime loads it. The
      // filter here matches only exact full names.
      foreach (var request in Enabled<TypeLoadEventRequest>())
        foreach (var type in assembly.GetTypes().Where(type => request.TypeNameFilter == null || request.TypeNameFilter.Contains(type.FullName)))
          EventReceived?.Invoke(new TypeLoadEvent(request, RootDomain.GetType(type)));
    }

    /// <summary>
    /// The debuggee's thread reaches the frame (which becomes its top frame): the enabled breakpoints at its method and offset are hit.
    /// </summary>
    public void Reach(StackFrame frame)
    {
      // The thread's frames become this single frame, so GetFrames gives one frame, not the whole
      // call stack that Mono's ThreadMirror.GetFrames reports for a paused thread.
      frame.Thread.Frames = new[] {frame};
      // Breakpoint events are raised at once on the thread that calls Reach, whereas Mono's soft
      // debugger gets its events from the debuggee in event sets.
      foreach (var request in Enabled<BreakpointEventRequest>().Where(request => request.Method.Equals(frame.Method) && request.ILOffset == frame.ILOffset))
        EventReceived?.Invoke(new BreakpointEvent(request, frame.Thread, frame.Method));
    }
  }

  public abstract class Mirror
  {
    protected Mirror(VirtualMachine vm)
    {
      VirtualMachine = vm;
    }

    public VirtualMachine VirtualMachine { get; }
  }

  public class AppDomainMirror : Mirror
  {
    private readonly ConditionalWeakTable<Type, TypeMirror> myTypes = new ConditionalWeakTable<Type, TypeMirror>();

    internal AppDomainMirror(VirtualMachine vm) : base(vm)
    {
      VoidValue = new PrimitiveValue(null, this, typeof(void));
    }

    public Value VoidValue { get; }

    public TypeMirror GetType(Type type) => type == null ? null : myTypes.GetValue(type, t => new TypeMirror(this, t));

    public AssemblyMirror[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).Select(assembly => new AssemblyMirror(this, assembly)).ToArray();

    public AssemblyMirror Corlib => new AssemblyMirror(this, typeof(object).Assembly);

    public StringMirror CreateString(string value) => new StringMirror(this, value);

    public ObjectMirror CreateBoxedValue(Value value) => new ObjectMirror(this, value.Unwrap());

    /// <summary>
    /// The debuggee value of a host object: null, a primitive, a string, an array, a struct or an object.
    /// </summary>
    public Value Wrap(object value, Type type = null)
    {
      type ??= value?.GetType();
      return value switch
      {
        null when type != null && Nullable.GetUnderlyingType(type) != null => new StructMirror(this, null, type),
        null => new PrimitiveValue(null, this, type),
        string text => new StringMirror(this, text),
        Array array => new ArrayMirror(this, array),
        Pointer pointer => new PointerValue(this, type, PointerValue.AddressOf(pointer)),
        IntPtr address => new PrimitiveValue(address.ToInt64(), this, typeof(IntPtr)),
        _ when type.IsPrimitive && value.GetType().IsPrimitive => new PrimitiveValue(value, this),
        _ when type.IsEnum || value.GetType().IsEnum && type.IsValueType && Nullable.GetUnderlyingType(type) == null => new EnumMirror(this, value),
        _ when type.IsValueType => new StructMirror(this, value, type),
        _ => new ObjectMirror(this, value)
      };
    }
  }

  public class AssemblyMirror : Mirror
  {
    internal AssemblyMirror(AppDomainMirror domain, Assembly assembly) : base(domain.VirtualMachine)
    {
      Domain = domain;
      Assembly = assembly;
    }

    internal Assembly Assembly { get; }
    public AppDomainMirror Domain { get; }
    public string Location => Assembly.Location;
    public AssemblyName GetName() => Assembly.GetName();
    public TypeMirror GetType(string fullName) => Domain.GetType(Assembly.GetType(fullName));
    public ObjectMirror GetAssemblyObject() => (ObjectMirror) Domain.Wrap(Assembly, typeof(Assembly));
    public override bool Equals(object obj) => obj is AssemblyMirror other && Assembly == other.Assembly;
    public override int GetHashCode() => Assembly.GetHashCode();
  }

  public abstract class Value : Mirror
  {
    protected Value(AppDomainMirror domain) : base(domain.VirtualMachine)
    {
      Domain = domain;
    }

    public AppDomainMirror Domain { get; }
    public abstract TypeMirror Type { get; }

    /// <summary>
    /// The host object the value stands for.
    /// </summary>
    internal abstract object Unwrap();
  }

  /// <summary>
  /// A primitive, or a null reference (whose value is null).
  /// </summary>
  public class PrimitiveValue : Value
  {
    private readonly Type myType;

    public PrimitiveValue(object value, AppDomainMirror domain, Type type = null) : base(domain)
    {
      Value = value;
      myType = type ?? value?.GetType() ?? typeof(object);
    }

    public object Value { get; }
    public override TypeMirror Type => Domain.GetType(myType);
    internal override object Unwrap() => myType == typeof(IntPtr) && Value is long address ? new IntPtr(address) : Value;
    /// <summary>
    /// The thread argument is ignored here, and the method runs on the calling thread, unlike Mono,
    /// which runs an invoke on the given debuggee thread.
    /// </summary>
    public Value InvokeMethod(ThreadMirror thread, MethodMirror method, IList<Value> arguments) => method.Invoke(Unwrap(), arguments);
    public override string ToString() => Value?.ToString() ?? "null";
  }

  public class PointerValue : Value
  {
    private readonly Type myType;

    public PointerValue(AppDomainMirror domain, Type type, long address) : base(domain)
    {
      myType = type;
      Address = address;
    }

    public long Address { get; }
    public override TypeMirror Type => Domain.GetType(myType);
    internal static unsafe long AddressOf(Pointer pointer) => (long) Pointer.Unbox(pointer);
    internal override unsafe object Unwrap() => Pointer.Box((void*) Address, myType);
  }

  /// <summary>
  /// An object on the debuggee's heap.
  /// </summary>
  public class ObjectMirror : Value
  {
    private static readonly ConditionalWeakTable<object, object> ourIds = new ConditionalWeakTable<object, object>();
    private static long ourLastId;

    internal ObjectMirror(AppDomainMirror domain, object value) : base(domain)
    {
      Object = value;
    }

    internal object Object { get; }
    public override TypeMirror Type => Domain.GetType(Object.GetType());
    internal override object Unwrap() => Object;

    public long Id => (long) ourIds.GetValue(Object, _ => System.Threading.Interlocked.Increment(ref ourLastId));

    /// <summary>
    /// Address is the same per-object counter as Id, handed out on first use, not the object's
    /// memory address that Mono's ObjectMirror.Address gives.
    /// </summary>
    public long Address => Id;

    public Value GetValue(FieldInfoMirror field) => Domain.Wrap(field.Field.GetValue(Object), field.Field.FieldType);

    public void SetValue(FieldInfoMirror field, Value value) => field.Field.SetValue(Object, value.Unwrap());

    /// <summary>
    /// The thread argument is ignored, and the real method runs at once on the caller's thread,
    /// unlike Mono, which runs the invoke on the given debuggee thread.
    /// </summary>
    public Value InvokeMethod(ThreadMirror thread, MethodMirror method, IList<Value> arguments) => method.Invoke(Object, arguments);

    /// <summary>
    /// The value a boxed object holds.
    /// </summary>
    public Value Unbox() => Domain.Wrap(Object);

    public override bool Equals(object obj) => obj is ObjectMirror other && ReferenceEquals(Object, other.Object);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(Object);
    public override string ToString() => $"[{Type.FullName}]";
  }

  public class StringMirror : ObjectMirror
  {
    internal StringMirror(AppDomainMirror domain, string value) : base(domain, value)
    {
    }

    public string Value => (string) Object;
    public int Length => Value.Length;
    public char[] GetChars(int index, int length) => Value.ToCharArray(index, length);
  }

  public class ArrayMirror : ObjectMirror
  {
    internal ArrayMirror(AppDomainMirror domain, Array array) : base(domain, array)
    {
    }

    private Array Array => (Array) Object;
    public int Length => Array.Length;
    public int Rank => Array.Rank;
    public int GetLength(int dimension) => Array.GetLength(dimension);
    public int GetLowerBound(int dimension) => Array.GetLowerBound(dimension);

    public Value this[params int[] indices]
    {
      get => Domain.Wrap(Array.GetValue(indices), Array.GetType().GetElementType());
      set => Array.SetValue(value.Unwrap(), indices);
    }
  }

  /// <summary>
  /// A value of a value type, copied out of the debuggee.
  /// </summary>
  public class StructMirror : Value
  {
    private readonly Type myType;

    /// <summary>
    /// A value of the type; a Nullable holds its value, or null when it has none.
    /// </summary>
    internal StructMirror(AppDomainMirror domain, object boxed, Type type = null) : base(domain)
    {
      Boxed = boxed;
      myType = type ?? boxed.GetType();
    }

    internal object Boxed { get; }
    public override TypeMirror Type => Domain.GetType(myType);
    internal override object Unwrap() => Boxed;

    public Value this[string fieldName]
    {
      // For a Nullable, only the name hasValue is checked. Any other name gives the held value, or
      // the underlying type's default when there is none. Mono's StructMirror instead matches the
      // name against the struct's fields.
      get => Nullable.GetUnderlyingType(myType) is { } underlying
        ? fieldName == "hasValue" ? new PrimitiveValue(Boxed != null, Domain) : Domain.Wrap(Boxed ?? Activator.CreateInstance(underlying), underlying)
        : Domain.Wrap(Field(fieldName).GetValue(Boxed), Field(fieldName).FieldType);
      set => Field(fieldName).SetValue(Boxed, value.Unwrap());
    }

    private FieldInfo Field(string name) => myType.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// As with ObjectMirror, the thread argument is ignored, and the call runs on the caller's
    /// thread instead of the given debuggee thread.
    /// </summary>
    public Value InvokeMethod(ThreadMirror thread, MethodMirror method, IList<Value> arguments) => method.Invoke(Boxed, arguments);
  }

  public class EnumMirror : StructMirror
  {
    internal EnumMirror(AppDomainMirror domain, object value) : base(domain, value, value.GetType())
    {
    }

    public object Value => Convert.ChangeType(Boxed, Enum.GetUnderlyingType(Boxed.GetType()));
  }

  public class TypeMirror : Mirror
  {
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal TypeMirror(AppDomainMirror domain, Type type) : base(domain.VirtualMachine)
    {
      Domain = domain;
      Type = type;
    }

    internal Type Type { get; }
    public AppDomainMirror Domain { get; }
    public string Name => Type.Name;
    public string Namespace => Type.Namespace;
    public string FullName => Type.FullName ?? Type.Name;
    public bool IsValueType => Type.IsValueType;
    public bool IsPrimitive => Type.IsPrimitive;
    public bool IsEnum => Type.IsEnum;
    public bool IsArray => Type.IsArray;
    public bool IsPointer => Type.IsPointer;
    public bool IsByRef => Type.IsByRef;
    public bool IsGenericType => Type.IsGenericType;
    public int MetadataToken => Type.MetadataToken;
    public TypeMirror BaseType => Domain.GetType(Type.BaseType);
    public TypeMirror GetElementType() => Domain.GetType(Type.GetElementType());
    public int GetArrayRank() => Type.GetArrayRank();
    public AssemblyMirror Assembly => new AssemblyMirror(Domain, Type.Assembly);
    public TypeMirror[] GetGenericArguments() => Type.GetGenericArguments().Select(Domain.GetType).ToArray();
    public TypeMirror GetGenericTypeDefinition() => Domain.GetType(Type.GetGenericTypeDefinition());
    public TypeMirror[] GetInterfaces() => Type.GetInterfaces().Select(Domain.GetType).ToArray();
    public MethodMirror[] GetMethods() => Type.GetMethods(All).Concat<MethodBase>(Type.GetConstructors(All)).Select(method => new MethodMirror(this, method)).ToArray();
    public FieldInfoMirror[] GetFields() => Type.GetFields(All).Select(field => new FieldInfoMirror(this, field)).ToArray();
    public PropertyInfoMirror[] GetProperties() => Type.GetProperties(All).Select(property => new PropertyInfoMirror(this, property)).ToArray();

    public TypeMirror MakeGenericType(TypeMirror[] arguments) => Domain.GetType(Type.MakeGenericType(arguments.Select(argument => argument.Type).ToArray()));
    public TypeMirror MakeArrayType(int rank = 1) => Domain.GetType(rank == 1 ? Type.MakeArrayType() : Type.MakeArrayType(rank));
    public TypeMirror MakeByRefType() => Domain.GetType(Type.MakeByRefType());
    public TypeMirror MakePointerType() => Domain.GetType(Type.MakePointerType());

    public Value GetValue(FieldInfoMirror field)
    {
      RuntimeHelpers.RunClassConstructor(Type.TypeHandle);
      return Domain.Wrap(field.Field.GetValue(null), field.Field.FieldType);
    }

    public void SetValue(FieldInfoMirror field, Value value) => field.Field.SetValue(null, value.Unwrap());

    /// <summary>
    /// The thread argument is ignored in this static invoke and in NewInstance below, so both run
    /// on the calling thread rather than on the given debuggee thread as in Mono.
    /// </summary>
    public Value InvokeMethod(ThreadMirror thread, MethodMirror method, IList<Value> arguments) => method.Invoke(null, arguments);

    public Value NewInstance(ThreadMirror thread, MethodMirror constructor, IList<Value> arguments) => constructor.Invoke(null, arguments);

    /// <summary>
    /// A new object of the type with its fields zeroed, no constructor run.
    /// </summary>
    public Value NewInstance() => Domain.Wrap(Nullable.GetUnderlyingType(Type) == null ? RuntimeHelpers.GetUninitializedObject(Type) : null, Type);

    public ArrayMirror NewArray(int length) => (ArrayMirror) Domain.Wrap(Array.CreateInstance(Type, length));

    public ObjectMirror GetTypeObject() => (ObjectMirror) Domain.Wrap(Type, typeof(Type));

    public bool IsAssignableFrom(TypeMirror other) => Type.IsAssignableFrom(other.Type);

    public override bool Equals(object obj) => obj is TypeMirror other && Type == other.Type;
    public override int GetHashCode() => Type.GetHashCode();
    public override string ToString() => FullName;
  }

  public class MethodMirror : Mirror
  {
    internal MethodMirror(TypeMirror declaringType, MethodBase method) : base(declaringType.VirtualMachine)
    {
      DeclaringType = declaringType;
      Method = method;
    }

    internal MethodBase Method { get; }
    public TypeMirror DeclaringType { get; }
    public string Name => Method.Name;
    public long Id => ((long) Method.Module.MetadataToken << 32) | (uint) Method.MetadataToken;
    public int MetadataToken => Method.MetadataToken;
    public bool IsStatic => Method.IsStatic;
    public bool IsConstructor => Method.IsConstructor;
    public bool IsGenericMethod => Method.IsGenericMethod;
    public TypeMirror ReturnType => DeclaringType.Domain.GetType(Method is MethodInfo info ? info.ReturnType : typeof(void));

    public ParameterInfoMirror[] GetParameters() => Method.GetParameters().Select(parameter => new ParameterInfoMirror(this, parameter)).ToArray();

    public LocalVariable[] GetLocals() => Method.GetMethodBody()?.LocalVariables.Select(local => new LocalVariable(this, local.LocalIndex, DeclaringType.Domain.GetType(local.LocalType))).ToArray() ?? new LocalVariable[0];

    public TypeMirror[] GetGenericArguments() => Method.IsGenericMethod ? Method.GetGenericArguments().Select(DeclaringType.Domain.GetType).ToArray() : new TypeMirror[0];

    public MethodMirror MakeGenericMethod(TypeMirror[] arguments) => new MethodMirror(DeclaringType, ((MethodInfo) Method).MakeGenericMethod(arguments.Select(argument => argument.Type).ToArray()));

    /// <summary>
    /// Runs the method; an exception it throws comes as an InvocationException holding the exception object.
    /// </summary>
    internal Value Invoke(object target, IList<Value> arguments)
    {
      var values = arguments.Select(argument => argument.Unwrap()).ToArray();
      try
      {
        var result = Method is ConstructorInfo constructor && target == null ? constructor.Invoke(values) : Method.Invoke(target, values);
        var domain = DeclaringType.Domain;
        return Method is ConstructorInfo && target == null ? domain.Wrap(result, Method.DeclaringType)
          : Method is MethodInfo { ReturnType: var returnType } && returnType == typeof(void) ? domain.VoidValue : domain.Wrap(result, ((MethodInfo) Method)?.ReturnType);
      }
      catch (TargetInvocationException e)
      {
        throw new InvocationException((ObjectMirror) DeclaringType.Domain.Wrap(e.InnerException));
      }
    }

    public override bool Equals(object obj) => obj is MethodMirror other && Method.Equals(other.Method);
    public override int GetHashCode() => Method.GetHashCode();
    public override string ToString() => $"{DeclaringType.FullName}.{Name}";
  }

  public class ParameterInfoMirror : Mirror
  {
    internal ParameterInfoMirror(MethodMirror method, ParameterInfo parameter) : base(method.VirtualMachine)
    {
      Method = method;
      Parameter = parameter;
    }

    internal ParameterInfo Parameter { get; }
    public MethodMirror Method { get; }
    public string Name => Parameter.Name;
    public int Position => Parameter.Position;
    public TypeMirror ParameterType => Method.DeclaringType.Domain.GetType(Parameter.ParameterType);
  }

  public class LocalVariable : Mirror
  {
    internal LocalVariable(MethodMirror method, int index, TypeMirror type) : base(method.VirtualMachine)
    {
      Method = method;
      Index = index;
      Type = type;
    }

    public MethodMirror Method { get; }
    public int Index { get; }
    public TypeMirror Type { get; }
  }

  public class FieldInfoMirror : Mirror
  {
    internal FieldInfoMirror(TypeMirror declaringType, FieldInfo field) : base(declaringType.VirtualMachine)
    {
      DeclaringType = declaringType;
      Field = field;
    }

    internal FieldInfo Field { get; }
    public TypeMirror DeclaringType { get; }
    public string Name => Field.Name;
    public bool IsStatic => Field.IsStatic;
    public bool IsLiteral => Field.IsLiteral;
    public int MetadataToken => Field.MetadataToken;
    public TypeMirror FieldType => DeclaringType.Domain.GetType(Field.FieldType);
  }

  public class PropertyInfoMirror : Mirror
  {
    internal PropertyInfoMirror(TypeMirror declaringType, PropertyInfo property) : base(declaringType.VirtualMachine)
    {
      DeclaringType = declaringType;
      Property = property;
    }

    internal PropertyInfo Property { get; }
    public TypeMirror DeclaringType { get; }
    public string Name => Property.Name;
    public TypeMirror PropertyType => DeclaringType.Domain.GetType(Property.PropertyType);
    public MethodMirror GetGetMethod(bool nonPublic = true) => Property.GetGetMethod(nonPublic) is { } getter ? new MethodMirror(DeclaringType, getter) : null;
  }

  public class ThreadMirror : Mirror
  {
    public ThreadMirror(VirtualMachine vm, long id, string name) : base(vm)
    {
      Id = id;
      Name = name;
    }

    public long Id { get; }
    public string Name { get; }
    internal StackFrame[] Frames { get; set; } = new StackFrame[0];
    public StackFrame[] GetFrames() => Frames;
  }

  /// <summary>
  /// A frame of a paused thread: the method, the IL offset, and the values of this, the arguments and the locals.
  /// </summary>
  public class StackFrame : Mirror
  {
    private Value myThis;
    private readonly Value[] myArguments;
    private readonly Value[] myLocals;

    public StackFrame(ThreadMirror thread, MethodMirror method, int ilOffset, Value thisValue, Value[] arguments, Value[] locals) : base(method.VirtualMachine)
    {
      Thread = thread;
      Method = method;
      ILOffset = ilOffset;
      myThis = thisValue;
      myArguments = arguments;
      myLocals = locals;
    }

    public ThreadMirror Thread { get; }
    public MethodMirror Method { get; }
    public int ILOffset { get; }
    public AppDomainMirror Domain => Method.DeclaringType.Domain;
    public Value GetThis() => myThis;
    public void SetThis(Value value) => myThis = value;
    public Value GetValue(ParameterInfoMirror parameter) => myArguments[parameter.Position];
    public void SetValue(ParameterInfoMirror parameter, Value value) => myArguments[parameter.Position] = value;
    public Value GetValue(LocalVariable local) => myLocals[local.Index];
    public void SetValue(LocalVariable local, Value value) => myLocals[local.Index] = value;
  }

  public class InvocationException : Exception
  {
    public InvocationException(ObjectMirror exception) : base("The invoked method threw " + exception.Type.FullName)
    {
      Exception = exception;
    }

    public ObjectMirror Exception { get; }
  }

  public abstract class EventRequest : Mirror
  {
    protected EventRequest(VirtualMachine vm) : base(vm)
    {
    }

    public bool Enabled { get; private set; }
    public void Enable() => Enabled = true;
    public void Disable() => Enabled = false;
  }

  public class TypeLoadEventRequest : EventRequest
  {
    internal TypeLoadEventRequest(VirtualMachine vm) : base(vm)
    {
    }

    public string[] TypeNameFilter { get; set; }
  }

  public class BreakpointEventRequest : EventRequest
  {
    internal BreakpointEventRequest(VirtualMachine vm, MethodMirror method, long ilOffset) : base(vm)
    {
      Method = method;
      ILOffset = ilOffset;
    }

    public MethodMirror Method { get; }
    public long ILOffset { get; }
  }

  public abstract class Event
  {
    protected Event(EventRequest request)
    {
      Request = request;
    }

    public EventRequest Request { get; }
  }

  public class TypeLoadEvent : Event
  {
    internal TypeLoadEvent(EventRequest request, TypeMirror type) : base(request)
    {
      Type = type;
    }

    public TypeMirror Type { get; }
  }

  public class BreakpointEvent : Event
  {
    internal BreakpointEvent(EventRequest request, ThreadMirror thread, MethodMirror method) : base(request)
    {
      Thread = thread;
      Method = method;
    }

    public ThreadMirror Thread { get; }
    public MethodMirror Method { get; }
  }
}
