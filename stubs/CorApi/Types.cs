// Stand-in for the runtime debugging interfaces' types, classes, functions, modules, code and breakpoints (JetBrains.Debugger.CorApi.ComInterop):
// those of the real types, methods and assemblies loaded in the running process, read by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Metadata.IL;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public class ICorDebugType : CorDebugObject
  {
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    private static readonly Type[] ourElementTypes =
    {
      null, typeof(void), typeof(bool), typeof(char), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
      typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string)
    };

    internal ICorDebugType(object native) : base(native)
    {
    }

    internal Type Type => (Type) Native;

    internal static CorElementType ElementTypeOf(Type type) => type switch
    {
      _ when Array.IndexOf(ourElementTypes, type) > 0 => (CorElementType) Array.IndexOf(ourElementTypes, type),
      _ when type == typeof(IntPtr) => CorElementType.ELEMENT_TYPE_I,
      _ when type == typeof(UIntPtr) => CorElementType.ELEMENT_TYPE_U,
      _ when type == typeof(object) => CorElementType.ELEMENT_TYPE_OBJECT,
      _ when type.IsByRef => CorElementType.ELEMENT_TYPE_BYREF,
      _ when type.IsPointer => CorElementType.ELEMENT_TYPE_PTR,
      _ when type.IsArray => type.IsSZArray ? CorElementType.ELEMENT_TYPE_SZARRAY : CorElementType.ELEMENT_TYPE_ARRAY,
      _ => type.IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS
    };

    /// <summary>
    /// The type of a primitive element type, or the class's type.
    /// </summary>
    internal static Type TypeOf(CorElementType elementType, ICorDebugClass @class) => @class?.Type ?? elementType switch
    {
      _ when (int) elementType < ourElementTypes.Length => ourElementTypes[(int) elementType],
      CorElementType.ELEMENT_TYPE_I => typeof(IntPtr),
      CorElementType.ELEMENT_TYPE_U => typeof(UIntPtr),
      _ => typeof(object)
    };

    internal static FieldInfo FieldOf(Type type, Module module, uint token)
    {
      for (; type != null; type = type.BaseType)
        if (type.GetFields(All).FirstOrDefault(field => field.Module == module && field.MetadataToken == (int) token) is { } field)
          return field;
      return null;
    }

    public int GetType(out CorElementType type)
    {
      type = ElementTypeOf(Type);
      return HResult.S_OK;
    }

    public ICorDebugClass GetClass() => Type.HasElementType ? null : new ICorDebugClass(ICorDebugClass.Definition(Type));

    public int GetRank(out uint rank)
    {
      rank = Type.IsArray ? (uint) Type.GetArrayRank() : 0;
      return Type.IsArray ? HResult.S_OK : HResult.E_INVALIDARG;
    }

    public int GetBase(out ICorDebugType type)
    {
      type = Type.BaseType == null ? null : new ICorDebugType(Type.BaseType);
      return HResult.S_OK;
    }

    /// <summary>
    /// The type's generic arguments, after its element type where it has one and that is asked for.
    /// </summary>
    public ICorDebugType[] TypeParameters(bool withElementType) =>
      (withElementType && Type.HasElementType ? new[] {Type.GetElementType()} : Type.EmptyTypes).Concat(Type.GetGenericArguments()).Select(type => new ICorDebugType(type)).ToArray();

    public int GetStaticFieldValue(uint token, ICorDebugFrame frame, out ICorDebugValue value)
    {
      // Ignores the frame and runs the class constructor first, so a static of a class not yet
      // initialized is read anyway; the runtime's own call runs no code, reports such a static as
      // not available, and uses the frame for thread-static fields.
      RuntimeHelpers.RunClassConstructor(Type.TypeHandle);
      var field = FieldOf(Type, Type.Module, token);
      value = field == null ? null : new Slot(Type, () => null).Field(field).View();
      return field == null ? HResult.CORDBG_E_FIELD_NOT_AVAILABLE : HResult.S_OK;
    }

    public bool TryGetSizeOf(ICorDebugAppDomain appDomain, out int size)
    {
      size = Type.IsValueType ? RuntimeHelpers.SizeOf(Type.TypeHandle) : IntPtr.Size;
      return true;
    }
  }

  public class ICorDebugClass : CorDebugObject
  {
    internal ICorDebugClass(object native) : base(native)
    {
    }

    internal Type Type => (Type) Native;

    internal static Type Definition(Type type) => type.IsGenericType ? type.GetGenericTypeDefinition() : type;

    public int GetToken(out uint token)
    {
      token = (uint) Type.MetadataToken;
      return HResult.S_OK;
    }

    public int GetModule(out ICorDebugModule module)
    {
      module = new ICorDebugModule(Type.Module);
      return HResult.S_OK;
    }

    public int GetParameterizedType(CorElementType elementType, ICorDebugType[] typeArguments, out ICorDebugType type)
    {
      // The element type is ignored and the class's own type decides, whereas in the runtime's
      // call it tells whether the class is a value type or a reference type.
      type = new ICorDebugType(typeArguments.Length == 0 ? Type : Type.MakeGenericType(typeArguments.Select(argument => argument.Type).ToArray()));
      return HResult.S_OK;
    }
  }

  public class ICorDebugFunction : CorDebugObject
  {
    internal ICorDebugFunction(object native) : base(native)
    {
    }

    internal MethodBase Method => (MethodBase) Native;

    /// <summary>
    /// The function of a method is that of its definition.
    /// </summary>
    internal static ICorDebugFunction Of(MethodBase method) => new ICorDebugFunction(method.Module.ResolveMethod(method.MetadataToken));

    /// <summary>
    /// The current version of each method's body whose body was edited; the others are at version 1.
    /// </summary>
    private static readonly Dictionary<(Module, int), uint> ourVersions = new Dictionary<(Module, int), uint>();

    private uint? myVersion;

    /// <summary>
    /// The function as one version of its body.
    /// </summary>
    internal static ICorDebugFunction Of(MethodBase method, uint version)
    {
      var function = Of(method);
      function.myVersion = version;
      return function;
    }

    private uint CurrentVersion
    {
      get
      {
        lock (ourVersions)
          return ourVersions.TryGetValue((Method.Module, Method.MetadataToken), out var version) ? version : 1;
      }
    }

    /// <summary>
    /// An edit of the function's body is applied: a new version of it becomes current, and the frames that run an older one keep it
    /// until they are remapped.
    /// </summary>
    public uint ApplyEdit()
    {
      lock (ourVersions)
        return ourVersions[(Method.Module, Method.MetadataToken)] = CurrentVersion + 1;
    }

    public int GetToken(out uint token)
    {
      token = (uint) Method.MetadataToken;
      return HResult.S_OK;
    }

    public int GetModule(out ICorDebugModule module)
    {
      module = new ICorDebugModule(Method.Module);
      return HResult.S_OK;
    }

    public int GetClass(out ICorDebugClass @class)
    {
      @class = new ICorDebugClass(Method.DeclaringType);
      return HResult.S_OK;
    }

    public int GetLocalVarSigToken(out uint token)
    {
      token = (uint) (Method.GetMethodBody()?.LocalSignatureMetadataToken ?? 0);
      return HResult.S_OK;
    }

    public int GetVersionNumber(out uint version)
    {
      version = myVersion ?? CurrentVersion;
      return HResult.S_OK;
    }

    public int GetCurrentVersionNumber(out uint version)
    {
      version = CurrentVersion;
      return HResult.S_OK;
    }

    public int GetILCode(out ICorDebugCode code)
    {
      code = new ICorDebugCode(new CodeState(Method, true));
      return HResult.S_OK;
    }

    public int GetNativeCode(out ICorDebugCode code)
    {
      code = new ICorDebugCode(new CodeState(Method, false));
      return HResult.S_OK;
    }

    public int CreateBreakpoint(out ICorDebugFunctionBreakpoint breakpoint)
    {
      breakpoint = new ICorDebugFunctionBreakpoint(new BreakpointState(Method, 0));
      return HResult.S_OK;
    }
  }

  public class ICorDebugModule : CorDebugObject
  {
    internal ICorDebugModule(object native) : base(native)
    {
    }

    internal Module Module => (Module) Native;

    public int GetFunctionFromToken(uint token, out ICorDebugFunction function)
    {
      // A token that resolves to no method makes the reflection call throw here, where the
      // runtime's call returns a failing HRESULT instead.
      function = new ICorDebugFunction(Module.ResolveMethod((int) token));
      return HResult.S_OK;
    }

    public int GetClassFromToken(uint token, out ICorDebugClass @class)
    {
      @class = new ICorDebugClass(Module.ResolveType((int) token));
      return HResult.S_OK;
    }

    public int GetAssembly(out ICorDebugAssembly assembly)
    {
      assembly = new ICorDebugAssembly(Module.Assembly);
      return HResult.S_OK;
    }

    public int GetToken(out uint token)
    {
      token = (uint) Module.MetadataToken;
      return HResult.S_OK;
    }
  }

  public class ICorDebugAssembly : CorDebugObject
  {
    internal ICorDebugAssembly(object native) : base(native)
    {
    }

    public ICorDebugAppDomain GetAppDomain() => new ICorDebugAppDomain(AppDomain.CurrentDomain);

    public ICorDebugModule[] EnumerateModules() => ((Assembly) Native).GetModules().Select(module => new ICorDebugModule(module)).ToArray();
  }

  public class ICorDebugAppDomain : CorDebugObject
  {
    internal ICorDebugAppDomain(object native) : base(native)
    {
    }

    public ulong GetID() => (ulong) ((AppDomain) Native).Id;

    /// <summary>
    /// The assemblies loaded in the domain from files or images; those emitted in memory have no metadata to read.
    /// </summary>
    public ICorDebugAssembly[] EnumerateAssemblies() =>
      ((AppDomain) Native).GetAssemblies().Where(assembly => !assembly.IsDynamic).Select(assembly => new ICorDebugAssembly(assembly)).ToArray();

    public ICorDebugProcess GetProcess() => ICorDebugProcess.Current;
  }

  public class ICorDebugAppDomain2 : CorDebugObject
  {
    internal ICorDebugAppDomain2(object native) : base(native)
    {
    }

    /// <summary>
    /// The array (a vector for ELEMENT_TYPE_SZARRAY), pointer or by-ref type of the element type.
    /// </summary>
    public int GetArrayOrPointerType(CorElementType elementType, uint rank, ICorDebugType typeArgument, out ICorDebugType type)
    {
      var element = typeArgument.Type;
      type = elementType switch
      {
        CorElementType.ELEMENT_TYPE_SZARRAY => new ICorDebugType(element.MakeArrayType()),
        CorElementType.ELEMENT_TYPE_ARRAY => new ICorDebugType(element.MakeArrayType((int) rank)),
        CorElementType.ELEMENT_TYPE_PTR => new ICorDebugType(element.MakePointerType()),
        CorElementType.ELEMENT_TYPE_BYREF => new ICorDebugType(element.MakeByRefType()),
        _ => null
      };
      return type == null ? HResult.E_INVALIDARG : HResult.S_OK;
    }
  }

  internal sealed class CodeState
  {
    public CodeState(MethodBase method, bool isIL)
    {
      Method = method;
      IsIL = isIL;
    }

    public MethodBase Method { get; }
    public bool IsIL { get; }
  }

  public class ICorDebugCode : CorDebugObject
  {
    internal ICorDebugCode(object native) : base(native)
    {
    }

    internal CodeState Code => (CodeState) Native;

    public int IsIL(out bool isIL)
    {
      isIL = Code.IsIL;
      return HResult.S_OK;
    }

    /// <summary>
    /// The size of the IL in bytes; native sizes are unknown in-process.
    /// </summary>
    public int GetSize(out uint size)
    {
      // Native code gets size 0 and E_NOTIMPL in this stub, whereas the runtime gives the size in
      // bytes of the method's compiled native code.
      size = Code.IsIL ? (uint) (Code.Method.GetMethodBody()?.GetILAsByteArray()?.Length ?? 0) : 0;
      return Code.IsIL ? HResult.S_OK : HResult.E_NOTIMPL;
    }

    /// <summary>
    /// A breakpoint at an offset of the code; in-process, a native offset is the IL offset of the same instruction.
    /// </summary>
    public int CreateBreakpoint(uint offset, out ICorDebugFunctionBreakpoint breakpoint)
    {
      var state = new BreakpointState(Code.Method, offset);
      lock (ProcessState.Instance.Breakpoints)
        ProcessState.Instance.Breakpoints.Add(state);
      breakpoint = new ICorDebugFunctionBreakpoint(state);
      return HResult.S_OK;
    }
  }

  public class ICorDebugCode3 : ICorDebugCode
  {
    internal ICorDebugCode3(object native) : base(native)
    {
    }

    /// <summary>
    /// The native offset where the call at the IL offset has returned: in-process, the call's IL offset.
    /// </summary>
    public int GetReturnValueLiveOffset(uint ilOffset, uint bufferSize, out uint fetched, uint[] offsets)
    {
      var isCall = ICorDebugFunction.Of(Code.Method).EnumerateILInstructions(ilOffset, ilOffset + 1)
        .Any(instruction => instruction.Code.Value is OpcodeValue.Call or OpcodeValue.Callvirt or OpcodeValue.Calli);
      fetched = isCall && bufferSize > 0 ? 1u : 0u;
      if (fetched > 0)
        offsets[0] = ilOffset;
      return isCall ? HResult.S_OK : HResult.E_INVALIDARG;
    }
  }

  internal sealed class BreakpointState
  {
    public BreakpointState(MethodBase method, uint offset)
    {
      Method = method;
      Offset = offset;
    }

    public MethodBase Method { get; }
    public uint Offset { get; }
    public bool Active { get; set; }
  }

  public class ICorDebugBreakpoint : CorDebugObject
  {
    internal ICorDebugBreakpoint(object native) : base(native)
    {
    }

    internal BreakpointState Breakpoint => (BreakpointState) Native;

    public int Activate(bool active)
    {
      Breakpoint.Active = active;
      return HResult.S_OK;
    }

    public int IsActive(out bool active)
    {
      active = Breakpoint.Active;
      return HResult.S_OK;
    }
  }

  public class ICorDebugFunctionBreakpoint : ICorDebugBreakpoint
  {
    internal ICorDebugFunctionBreakpoint(object native) : base(native)
    {
    }

    public ICorDebugFunction GetFunction() => ICorDebugFunction.Of(Breakpoint.Method);
  }
}
