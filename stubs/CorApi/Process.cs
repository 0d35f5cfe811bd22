// Stand-in for the runtime debugging interfaces' process, threads, frames and evals (JetBrains.Debugger.CorApi.ComInterop): the process is the
// running one; a thread's frames are given as a method, an IL offset and the values of this, the arguments and the locals; an eval runs the
// real method or creates the real object, string or array by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reflection.Metadata;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.IL;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  internal sealed class ProcessState
  {
    public static readonly ProcessState Instance = new ProcessState();
    public readonly List<ThreadState> Threads = new List<ThreadState>();
    public readonly List<BreakpointState> Breakpoints = new List<BreakpointState>();
    public readonly List<(Action<CorFunctionRemapOpportunityEventArgs> Opportunity, Action<CorFunctionRemapCompleteEventArgs> Complete)> RemapHandlers =
      new List<(Action<CorFunctionRemapOpportunityEventArgs>, Action<CorFunctionRemapCompleteEventArgs>)>();
  }

  internal sealed class ThreadState
  {
    public ThreadState(Thread thread)
    {
      Thread = thread;
    }

    public Thread Thread { get; }
    public uint Id => (uint) Thread.ManagedThreadId;
    public CorDebugThreadState State { get; set; }

    /// <summary>
    /// The frames, the active one first.
    /// </summary>
    public readonly List<FrameState> Frames = new List<FrameState>();

    /// <summary>
    /// The process as the debugger that knows the thread sees it.
    /// </summary>
    public ICorDebugProcess Process { get; set; }

    /// <summary>
    /// The thread reaches the code where the method's active breakpoints at the offset are: the process stops at each, and its debugger is told.
    /// </summary>
    public void Hit(MethodBase method, uint offset)
    {
      BreakpointState[] hit;
      lock (ProcessState.Instance.Breakpoints)
        hit = ProcessState.Instance.Breakpoints.Where(breakpoint => breakpoint.Active && breakpoint.Offset == offset && breakpoint.Method.Module == method.Module
          && breakpoint.Method.MetadataToken == method.MetadataToken).ToArray();
      foreach (var breakpoint in hit)
        Process?.Stop(new ICorDebugThread(this), new ICorDebugFunctionBreakpoint(breakpoint));
    }
  }

  internal sealed class FrameState
  {
    public FrameState(ThreadState thread, MethodBase method, int ilOffset, object thisObject, object[] arguments, object[] locals)
    {
      Thread = thread;
      Method = method;
      ILOffset = ilOffset;
      This = thisObject;
      Arguments = arguments;
      Locals = locals;
    }

    public ThreadState Thread { get; }
    public MethodBase Method { get; }
    public int ILOffset { get; set; }
    public object This { get; set; }
    public object[] Arguments { get; }
    public object[] Locals { get; }

    /// <summary>
    /// What the calls that the frame stepped over returned, by the IL offset of each call.
    /// </summary>
    public readonly Dictionary<uint, Slot> ReturnValues = new Dictionary<uint, Slot>();

    /// <summary>
    /// The native code address of a frame without IL, or the stub kind of a runtime-internal frame; neither is set for an IL frame.
    /// </summary>
    public uint? NativeIP { get; init; }
    public CorDebugInternalFrameType? InternalType { get; init; }

    public ICorDebugFrame View() =>
      (ICorDebugFrame) Activator.CreateInstance(CorDebugObject.ViewsOf(this)[0], BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] {this}, null);

    /// <summary>
    /// The version of the method's body that the frame runs.
    /// </summary>
    public uint Version { get; set; }
  }

  internal sealed class EvalState
  {
    public EvalState(ThreadState thread)
    {
      Thread = thread;
    }

    public ThreadState Thread { get; }
    public Slot Result { get; private set; }
    public bool HasException { get; private set; }

    /// <summary>
    /// Runs the evaluation at once; an exception it throws becomes its result.
    /// </summary>
    public int Run(Func<object> evaluation, Type resultType)
    {
      try
      {
        var result = evaluation();
        Result = resultType == typeof(void) ? ICorDebugVoidValue.Instance.Slot : Slot.Of(result, resultType);
        HasException = false;
      }
      catch (TargetInvocationException e)
      {
        Result = Slot.Of(e.InnerException, typeof(Exception));
        HasException = true;
      }
      return HResult.S_OK;
    }

    public int Call(ICorDebugFunction function, ICorDebugType[] typeArguments, ICorDebugValue[] arguments, bool construct)
    {
      var method = function.Method;
      var declaringType = method.DeclaringType;
      var typeArgumentCount = declaringType.GetGenericArguments().Length;
      var types = typeArguments.Select(type => type.Type).ToArray();
      if (typeArgumentCount > 0)
        method = MethodBase.GetMethodFromHandle(method.MethodHandle, declaringType.MakeGenericType(types.Take(typeArgumentCount).ToArray()).TypeHandle);
      if (method is MethodInfo { IsGenericMethodDefinition: true } generic)
        method = generic.MakeGenericMethod(types.Skip(typeArgumentCount).ToArray());
      var values = arguments.Select(argument => argument.Slot.Value).ToArray();
      if (construct && method.IsStatic)
        return HResult.E_INVALIDARG;
      if (construct)
        return Run(() => ((ConstructorInfo) method).Invoke(values), method.DeclaringType);
      var target = method.IsStatic ? null : values[0];
      return Run(() => method.Invoke(target, values.Skip(method.IsStatic ? 0 : 1).ToArray()), method is MethodInfo info ? info.ReturnType : typeof(void));
    }
  }

  public class ICorDebugProcess : CorDebugObject
  {
    internal ICorDebugProcess(object native) : base(native)
    {
    }

    public static ICorDebugProcess Current => new ICorDebugProcess(ProcessState.Instance);

    internal ProcessState Process => (ProcessState) Native;

    /// <summary>
    /// The debuggee's thread of the real thread, known from now on in place of any earlier one of it.
    /// </summary>
    public ICorDebugThread AddThread(Thread thread)
    {
      var state = new ThreadState(thread) {Process = this};
      lock (Process.Threads)
      {
        Process.Threads.RemoveAll(known => known.Thread == thread);
        Process.Threads.Add(state);
      }
      return new ICorDebugThread(state);
    }

    public int GetThread(int threadId, out ICorDebugThread thread)
    {
      lock (Process.Threads)
        thread = Process.Threads.FirstOrDefault(state => state.Id == threadId) is { } state ? new ICorDebugThread(state) : null;
      return thread == null ? HResult.E_INVALIDARG : HResult.S_OK;
    }

    public int SetAllThreadsDebugState(CorDebugThreadState state, ICorDebugThread exceptThisThread)
    {
      lock (Process.Threads)
        foreach (var thread in Process.Threads.Where(thread => thread != exceptThisThread?.Native))
          thread.State = state;
      return HResult.S_OK;
    }

    private bool myRunning = true;

    /// <summary>
    /// The running threads go on; one whose top frame runs an old version of its method reaches a remap point there: the debugger is
    /// offered to move the frame to the current version, and told when it has moved.
    /// </summary>
    public int Continue(int isOutOfBand)
    {
      myRunning = true;
      List<ThreadState> threads;
      lock (Process.Threads)
        threads = Process.Threads.Where(thread => thread.State == CorDebugThreadState.THREAD_RUN && thread.Frames.Count > 0 && thread.Frames[0].Method != null).ToList();
      foreach (var thread in threads)
      {
        var frame = thread.Frames[0];
        var current = ICorDebugFunction.Of(frame.Method);
        if (frame.Version == current.GetCurrentVersionNumber())
          continue;
        var opportunity = new CorFunctionRemapOpportunityEventArgs(new ICorDebugThread(thread), ICorDebugFunction.Of(frame.Method, frame.Version), (uint) frame.ILOffset);
        foreach (var handler in Process.RemapHandlers.ToList())
          handler.Opportunity(opportunity);
        if (frame.Version == current.GetCurrentVersionNumber())
          foreach (var handler in Process.RemapHandlers.ToList())
            handler.Complete(new CorFunctionRemapCompleteEventArgs(new ICorDebugThread(thread), current));
      }
      return HResult.S_OK;
    }

    public int IsRunning(out bool running)
    {
      running = myRunning;
      return HResult.S_OK;
    }

    /// <summary>
    /// Tells the debugger of each breakpoint a thread it knows hits; the process stays stopped until it is continued.
    /// </summary>
    public event Action<ICorDebugThread, ICorDebugBreakpoint> Breakpoint;

    internal void Stop(ICorDebugThread thread, ICorDebugBreakpoint breakpoint)
    {
      myRunning = false;
      Breakpoint?.Invoke(thread, breakpoint);
    }

    public ICorDebugAppDomain[] EnumerateAppDomains() => new[] {new ICorDebugAppDomain(AppDomain.CurrentDomain)};

    /// <summary>
    /// The debugger's handlers of remap points, for the lifetime.
    /// </summary>
    public void AdviseFunctionRemap(JetBrains.Lifetimes.Lifetime lifetime, Action<CorFunctionRemapOpportunityEventArgs> opportunity, Action<CorFunctionRemapCompleteEventArgs> complete)
    {
      var handler = (opportunity, complete);
      Process.RemapHandlers.Add(handler);
      lifetime.OnTermination(() => Process.RemapHandlers.Remove(handler));
    }

    /// <summary>
    /// The debuggee is the debugger's own process, which the debugger does not end.
    /// </summary>
    public int Terminate(uint exitCode) => HResult.E_NOTIMPL;

    /// <summary>
    /// Copies the process's memory at the address; the caller keeps what is there in place while it reads.
    /// </summary>
    public unsafe int ReadMemory(ulong address, int size, IntPtr buffer, out IntPtr read)
    {
      Buffer.MemoryCopy((void*) address, (void*) buffer, size, size);
      read = new IntPtr(size);
      return HResult.S_OK;
    }
  }

  public class ICorDebugProcess5 : CorDebugObject
  {
    internal ICorDebugProcess5(object native) : base(native)
    {
    }

    /// <summary>
    /// The type of the object at the address: its method table, which the object starts with.
    /// </summary>
    public unsafe int GetTypeID(ulong address, out COR_TYPEID id)
    {
      id = new COR_TYPEID {token1 = *(ulong*) address};
      return HResult.S_OK;
    }

    /// <summary>
    /// The layout of strings, measured on a string pinned in place: its count precedes its first character.
    /// </summary>
    public unsafe int GetArrayLayout(COR_TYPEID id, out COR_ARRAY_LAYOUT layout)
    {
      layout = default;
      if (Type.GetTypeFromHandle(RuntimeTypeHandle.FromIntPtr((IntPtr) (long) id.token1)) != typeof(string))
        return HResult.E_INVALIDARG;
      var probe = new string('x', 1);
      fixed (char* first = probe)
      {
        var offset = (uint) ((byte*) first - (byte*) *(IntPtr*) Unsafe.AsPointer(ref probe));
        layout = new COR_ARRAY_LAYOUT
        {
          componentType = CorElementType.ELEMENT_TYPE_CHAR, firstElementOffset = offset, elementSize = sizeof(char), countOffset = offset - sizeof(int), rankSize = sizeof(int), numRanks = 1,
          rankOffset = offset - sizeof(int)
        };
      }
      return HResult.S_OK;
    }
  }

  public class ICorDebugThread : CorDebugObject
  {
    internal ICorDebugThread(object native) : base(native)
    {
    }

    internal ThreadState Thread => (ThreadState) Native;

    /// <summary>
    /// The thread reaches a frame of the method, which becomes its active frame.
    /// </summary>
    public ICorDebugILFrame Enter(MethodBase method, int ilOffset, object thisObject, object[] arguments, object[] locals)
    {
      var frame = new FrameState(Thread, method, ilOffset, thisObject, arguments, locals) {Version = ICorDebugFunction.Of(method).GetCurrentVersionNumber()};
      Thread.Frames.Insert(0, frame);
      return new ICorDebugILFrame(frame);
    }

    /// <summary>
    /// The thread reaches a frame of native code at the address, or a runtime-internal frame of the stub kind, which becomes its active frame.
    /// </summary>
    public ICorDebugFrame EnterNative(uint ip, CorDebugInternalFrameType? stub = null)
    {
      var frame = new FrameState(Thread, null, 0, null, new object[0], new object[0]) {NativeIP = ip, InternalType = stub};
      Thread.Frames.Insert(0, frame);
      return frame.View();
    }

    public uint GetThreadId() => Thread.Id;

    public int GetDebugState(out CorDebugThreadState state)
    {
      state = Thread.State;
      return HResult.S_OK;
    }

    public int GetObject(out ICorDebugValue value)
    {
      var thread = Thread.Thread;
      value = new Slot(typeof(Thread), () => thread).View();
      return HResult.S_OK;
    }

    public bool IsWorkerThread() => Thread.Thread.IsThreadPoolThread;

    public ICorDebugProcess GetProcess() => Thread.Process ?? ICorDebugProcess.Current;

    public ICorDebugAppDomain GetAppDomain() => new ICorDebugAppDomain(AppDomain.CurrentDomain);

    public ICorDebugEval CreateEval() => new ICorDebugEval(new EvalState(Thread));

    public ICorDebugFrame GetActiveFrame() => Thread.Frames.Count == 0 ? null : Thread.Frames[0].View();

    public ICorDebugFrame TryGetActiveFrame() => GetActiveFrame();

    public int CreateStepper(out ICorDebugStepper stepper)
    {
      stepper = new ICorDebugStepper(Thread);
      return HResult.S_OK;
    }

    /// <summary>
    /// The thread returns from its active frame.
    /// </summary>
    public void Leave() => Thread.Frames.RemoveAt(0);

    /// <summary>
    /// The thread reaches the code of the function breakpoint.
    /// </summary>
    public void Hit(ICorDebugFunctionBreakpoint breakpoint) => Thread.Hit(breakpoint.Breakpoint.Method, breakpoint.Breakpoint.Offset);
  }

  public class ICorDebugChain : CorDebugObject
  {
    internal ICorDebugChain(object native) : base(native)
    {
    }

    public ICorDebugThread GetThread() => new ICorDebugThread(Native);
  }

  public class ICorDebugFrame : CorDebugObject
  {
    internal ICorDebugFrame(object native) : base(native)
    {
    }

    internal FrameState Frame => (FrameState) Native;

    public int GetFunction(out ICorDebugFunction function)
    {
      function = Frame.Method == null ? null : ICorDebugFunction.Of(Frame.Method, Frame.Version);
      return function == null ? HResult.CORDBG_E_CODE_NOT_AVAILABLE : HResult.S_OK;
    }

    public int GetFunctionToken(out uint token)
    {
      token = (uint) (Frame.Method?.MetadataToken ?? 0);
      return Frame.Method == null ? HResult.CORDBG_E_CODE_NOT_AVAILABLE : HResult.S_OK;
    }

    public int GetChain(out ICorDebugChain chain)
    {
      chain = new ICorDebugChain(Frame.Thread);
      return HResult.S_OK;
    }

    public int GetCaller(out ICorDebugFrame frame)
    {
      var frames = Frame.Thread.Frames;
      var index = frames.IndexOf(Frame) + 1;
      frame = index < frames.Count ? frames[index].View() : null;
      return HResult.S_OK;
    }
  }

  public class ICorDebugILFrame : ICorDebugFrame
  {
    internal ICorDebugILFrame(object native) : base(native)
    {
    }

    public int GetIP(out uint offset, out CorDebugMappingResult mappingResult)
    {
      offset = (uint) Frame.ILOffset;
      mappingResult = CorDebugMappingResult.MAPPING_EXACT;
      return HResult.S_OK;
    }

    /// <summary>
    /// Argument 0 of an instance method is this.
    /// </summary>
    public int GetArgument(int index, out ICorDebugValue value)
    {
      var frame = Frame;
      var parameters = frame.Method.GetParameters();
      var position = frame.Method.IsStatic ? index : index - 1;
      value = position == -1 ? new Slot(frame.Method.DeclaringType, () => frame.This, v => frame.This = v).View()
        : position >= 0 && position < parameters.Length ? new Slot(parameters[position].ParameterType, () => frame.Arguments[position], v => frame.Arguments[position] = v).View()
        : null;
      return value == null ? HResult.CORDBG_E_IL_VAR_NOT_AVAILABLE : HResult.S_OK;
    }

    public int GetLocalVariable(int index, out ICorDebugValue value)
    {
      var frame = Frame;
      var locals = frame.Method.GetMethodBody()?.LocalVariables;
      value = locals != null && index >= 0 && index < locals.Count ? new Slot(locals[index].LocalType, () => frame.Locals[index], v => frame.Locals[index] = v).View() : null;
      return value == null ? HResult.CORDBG_E_IL_VAR_NOT_AVAILABLE : HResult.S_OK;
    }
  }

  public class ICorDebugILFrame2 : CorDebugObject
  {
    internal ICorDebugILFrame2(object native) : base(native)
    {
    }

    /// <summary>
    /// At a remap point the frame moves to the current version of its method, at the IL offset given; elsewhere it cannot.
    /// </summary>
    public int RemapFunction(uint newILOffset)
    {
      var frame = (FrameState) Native;
      var current = ICorDebugFunction.Of(frame.Method).GetCurrentVersionNumber();
      if (frame.Version == current)
        return HResult.E_FAIL;
      frame.ILOffset = (int) newILOffset;
      frame.Version = current;
      return HResult.S_OK;
    }
  }

  public class ICorDebugILFrame3 : CorDebugObject
  {
    internal ICorDebugILFrame3(object native) : base(native)
    {
    }

    /// <summary>
    /// What the call at the IL offset returned when the frame last stepped over it.
    /// </summary>
    public int GetReturnValueForILOffset(uint ilOffset, out ICorDebugValue value)
    {
      value = ((FrameState) Native).ReturnValues.TryGetValue(ilOffset, out var slot) ? slot.View() : null;
      return value == null ? HResult.E_INVALIDARG : HResult.S_OK;
    }
  }

  public class ICorDebugNativeFrame : ICorDebugFrame
  {
    internal ICorDebugNativeFrame(object native) : base(native)
    {
    }

    public int GetIP(out uint offset)
    {
      offset = Frame.NativeIP ?? 0;
      return Frame.NativeIP == null ? HResult.E_NOTIMPL : HResult.S_OK;
    }
  }

  public class ICorDebugInternalFrame : ICorDebugFrame
  {
    internal ICorDebugInternalFrame(object native) : base(native)
    {
    }

    public int GetFrameType(out CorDebugInternalFrameType type)
    {
      type = Frame.InternalType ?? CorDebugInternalFrameType.STUBFRAME_NONE;
      return HResult.S_OK;
    }
  }

  public class ICorDebugEval : CorDebugObject
  {
    internal ICorDebugEval(object native) : base(native)
    {
    }

    internal EvalState Eval => (EvalState) Native;

    public ICorDebugThread GetThread() => new ICorDebugThread(Eval.Thread);

    public int CreateValue(CorElementType elementType, ICorDebugClass @class, out ICorDebugValue value)
    {
      var type = ICorDebugType.TypeOf(elementType, @class);
      value = Slot.Of(type.IsValueType ? Activator.CreateInstance(type) : null, type).View();
      return HResult.S_OK;
    }

    public int NewString(string value) => Eval.Run(() => value, typeof(string));

    public int NewArray(CorElementType elementType, ICorDebugClass elementClass, uint rank, uint count, uint lowerBounds) =>
      Eval.Run(() => Array.CreateInstance(ICorDebugType.TypeOf(elementType, elementClass), count), typeof(Array));

    public int IsActive(out bool active)
    {
      active = false;
      return HResult.S_OK;
    }

    public int GetResult(out ICorDebugValue result)
    {
      result = Eval.Result == ICorDebugVoidValue.Instance.Slot ? null : Eval.Result?.View();
      return Eval.Result == ICorDebugVoidValue.Instance.Slot ? HResult.CORDBG_S_FUNC_EVAL_HAS_NO_RESULT
        : result == null ? HResult.E_FAIL : Eval.HasException ? HResult.CORDBG_S_FUNC_EVAL_HAS_EXCEPTION : HResult.S_OK;
    }
  }

  public class ICorDebugEval2 : CorDebugObject
  {
    internal ICorDebugEval2(object native) : base(native)
    {
    }

    internal EvalState Eval => (EvalState) Native;

    public int NewStringWithLength(string value, uint length) => Eval.Run(() => value.Substring(0, (int) length), typeof(string));

    public int NewParameterizedArray(ICorDebugType elementType, uint rank, uint count, uint lowerBounds) =>
      Eval.Run(() => Array.CreateInstance(elementType.Type, count), typeof(Array));

    public int CreateValueForType(ICorDebugType type, out ICorDebugValue value)
    {
      value = Slot.Of(type.Type.IsValueType ? Activator.CreateInstance(type.Type) : null, type.Type).View();
      return HResult.S_OK;
    }
  }

  public static class ICorDebugEvalEx
  {
    public static int CallParameterizedFunction(ICorDebugEval eval, ICorDebugFunction function, ICorDebugType[] typeArguments, ICorDebugValue[] arguments) =>
      eval.Eval.Call(function, typeArguments, arguments, false);

    public static int NewParameterizedObject(ICorDebugEval eval, ICorDebugFunction constructor, ICorDebugType[] typeArguments, ICorDebugValue[] arguments) =>
      eval.Eval.Call(constructor, typeArguments, arguments, true);

    /// <summary>
    /// A new object of the class with its fields zeroed, no constructor run; a struct comes boxed.
    /// </summary>
    public static int NewParameterizedObjectNoConstructor(ICorDebugEval eval, ICorDebugClass @class, ICorDebugType[] typeArguments) =>
      eval.Eval.Run(() => RuntimeHelpers.GetUninitializedObject(typeArguments.Length == 0 ? @class.Type : @class.Type.MakeGenericType(typeArguments.Select(type => type.Type).ToArray())), typeof(object));
  }

  public static class ICorDebugFrameEx
  {
    public enum CorFrameType
    {
      MANAGED,
      NATIVE,
      INTERNAL
    }

    public static ICorDebugFunction GetFunction(this ICorDebugFrame frame) =>
      frame.GetFunction(out var function) == HResult.S_OK ? function : throw new InvalidOperationException("The frame has no function");

    public static ICorDebugFunction GetFunctionSafe(this ICorDebugFrame frame) => frame.GetFunction(out var function) == HResult.S_OK ? function : null;

    public static uint GetFunctionToken(this ICorDebugFrame frame) => frame.TryGetFunctionToken(out var token) ? token : throw new InvalidOperationException("The frame has no function");

    public static bool TryGetFunctionToken(this ICorDebugFrame frame, out uint token) => frame.GetFunctionToken(out token) == HResult.S_OK;

    public static CorFrameType GetFrameType(this ICorDebugFrame frame) =>
      frame.Is<ICorDebugILFrame>() ? CorFrameType.MANAGED : frame.Is<ICorDebugInternalFrame>() ? CorFrameType.INTERNAL : CorFrameType.NATIVE;

    public static ICorDebugChain GetChain(this ICorDebugFrame frame)
    {
      frame.GetChain(out var chain);
      return chain;
    }

    public static ICorDebugFrame GetCaller(this ICorDebugFrame frame)
    {
      frame.GetCaller(out var caller);
      return caller;
    }

    /// <summary>
    /// The type arguments of the frame's class and then of its method, after the given number of them.
    /// </summary>
    public static ICorDebugType[] GetTypeParamEnumWithSkip(this ICorDebugFrame frame, int skip = 0)
    {
      var method = frame.Frame.Method;
      var methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : Type.EmptyTypes;
      return method.DeclaringType.GetGenericArguments().Concat(methodArguments).Skip(skip).Select(type => new ICorDebugType(type)).ToArray();
    }
  }

  public static class ICorDebugILFrameEx
  {
    public static (uint, CorDebugMappingResult) GetIPAndMappingResult(this ICorDebugILFrame frame)
    {
      frame.GetIP(out var offset, out var mappingResult);
      return (offset, mappingResult);
    }

    public static uint GetLocalsCount(this ICorDebugILFrame frame) => (uint) (frame.Frame.Method.GetMethodBody()?.LocalVariables.Count ?? 0);

    public static uint GetArgumentsCount(this ICorDebugILFrame frame) => (uint) (frame.Frame.Method.GetParameters().Length + (frame.Frame.Method.IsStatic ? 0 : 1));
  }

  public static class ICorDebugFunctionEx
  {
    public static ICorDebugModule GetModule(this ICorDebugFunction function)
    {
      function.GetModule(out var module);
      return module;
    }

    public static uint GetToken(this ICorDebugFunction function)
    {
      function.GetToken(out var token);
      return token;
    }

    public static uint GetVersionNumber(this ICorDebugFunction function)
    {
      function.GetVersionNumber(out var version);
      return version;
    }

    public static uint GetCurrentVersionNumber(this ICorDebugFunction function)
    {
      function.GetCurrentVersionNumber(out var version);
      return version;
    }

    public static ICorDebugCode GetILCode(this ICorDebugFunction function)
    {
      function.GetILCode(out var code);
      return code;
    }

    public static ICorDebugCode GetNativeCode(this ICorDebugFunction function)
    {
      function.GetNativeCode(out var code);
      return code;
    }

    /// <summary>
    /// The instructions of the function's IL from the start offset up to the end offset; a token operand is a MetadataToken.
    /// </summary>
    public static unsafe IEnumerable<Instruction> EnumerateILInstructions(this ICorDebugFunction function, uint start, uint end)
    {
      var il = function.Method.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
      Instruction[] instructions;
      fixed (byte* bytes = il)
        instructions = Instruction.Decode(new BlobReader(bytes, il.Length), token => new MetadataToken((uint) token));
      return instructions.Where(instruction => instruction.Offset >= start && instruction.Offset < end);
    }
  }

  public static class ICorDebugClassEx
  {
    public static ICorDebugModule GetModule(this ICorDebugClass @class)
    {
      @class.GetModule(out var module);
      return module;
    }
  }

  public static class ICorDebugModuleEx
  {
    /// <summary>
    /// The module's file path (or name, for a module made in memory).
    /// </summary>
    public static string GetName(this ICorDebugModule module) => module.Module.FullyQualifiedName;

    public static Guid GetMvid(this ICorDebugModule module) => module.Module.ModuleVersionId;

    public static ICorDebugFunction GetFunctionFromToken(this ICorDebugModule module, uint token)
    {
      module.GetFunctionFromToken(token, out var function);
      return function;
    }

    public static ICorDebugAssembly GetAssembly(this ICorDebugModule module)
    {
      module.GetAssembly(out var assembly);
      return assembly;
    }

    /// <summary>
    /// The module's metadata tables over its loaded metadata; other metadata interfaces are the runtime's COM objects.
    /// </summary>
    public static T GetMetadataInterface<T>(this ICorDebugModule module) => typeof(T) == typeof(IMetaDataTables2) ? (T) (object) new IMetaDataTables2(module.Module) :
      throw new PlatformNotSupportedException($"The runtime's {typeof(T).Name} of a module is a Windows COM object");
  }
}

namespace JetBrains.Debugger.CorApi.ComInterop.Eventing
{
  public class CorFunctionRemapOpportunityEventArgs : EventArgs
  {
    public CorFunctionRemapOpportunityEventArgs(ICorDebugThread thread, ICorDebugFunction oldFunction, uint oldILOffset)
    {
      Thread = thread;
      OldFunction = oldFunction;
      OldILOffset = oldILOffset;
    }

    public ICorDebugThread Thread { get; }
    public ICorDebugFunction OldFunction { get; }
    public uint OldILOffset { get; }
  }

  public class CorFunctionRemapCompleteEventArgs : EventArgs
  {
    public CorFunctionRemapCompleteEventArgs(ICorDebugThread thread, ICorDebugFunction function)
    {
      Thread = thread;
      Function = function;
    }

    public ICorDebugThread Thread { get; }
    public ICorDebugFunction Function { get; }
    public bool Continue { get; set; } = true;
  }
}
