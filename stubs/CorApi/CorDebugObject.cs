// Stand-in for the runtime debugging interfaces' COM objects (JetBrains.Debugger.CorApi): the debuggee is the running process itself, and
// each interface is a SharpGen class over one object of it; querying an interface gives another view of the same object and pointer.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public abstract class CorDebugObject : ComObject
  {
    private static readonly ConditionalWeakTable<object, object> ourPointers = new ConditionalWeakTable<object, object>();
    private static long ourLastPointer;

    protected CorDebugObject(object native)
    {
      Native = native;
      NativePointer = new IntPtr(PointerOf(native));
    }

    internal object Native { get; }

    /// <summary>
    /// NativePointer here is a made-up number, 8 for the first object and 8 more for each new one,
    /// shared by every view of the same native object, not the address of a COM interface as in a
    /// real SharpGen ComObject.
    /// </summary>
    internal static long PointerOf(object native) => (long) ourPointers.GetValue(native, _ => Interlocked.Add(ref ourLastPointer, 8));

    /// <summary>
    /// The interfaces the debuggee object answers to, most derived first.
    /// </summary>
    internal static Type[] ViewsOf(object native) => native switch
    {
      Slot slot => slot.Views,
      FrameState frame => frame.InternalType != null ? new[] {typeof(ICorDebugInternalFrame)} : frame.NativeIP != null || frame.Method == null ? new[] {typeof(ICorDebugNativeFrame)}
        : new[] {typeof(ICorDebugILFrame), typeof(ICorDebugILFrame2), typeof(ICorDebugILFrame3)},
      EvalState => new[] {typeof(ICorDebugEval2), typeof(ICorDebugEval)},
      ProcessState => new[] {typeof(ICorDebugProcess), typeof(ICorDebugProcess5)},
      CodeState => new[] {typeof(ICorDebugCode3), typeof(ICorDebugCode)},
      AppDomain => new[] {typeof(ICorDebugAppDomain), typeof(ICorDebugAppDomain2)},
      _ => Type.EmptyTypes
    };

    internal static T View<T>(object native) where T : ComObject =>
      (T) Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] {native}, null);

    public override T QueryInterfaceOrNull<T>() =>
      this as T ?? (ViewsOf(Native).Any(typeof(T).IsAssignableFrom) ? View<T>(Native) : null);

    public override T QueryInterface<T>() =>
      QueryInterfaceOrNull<T>() ?? throw new InvalidCastException($"{GetType().Name} does not answer to {typeof(T).Name} (E_NOINTERFACE)");

    /// <summary>
    /// Disposing releases nothing here, unlike a SharpGen ComObject over a real COM pointer, whose
    /// disposal releases its reference.
    /// </summary>
    protected override void DisposeCore(IntPtr nativePointer, bool disposing)
    {
    }
  }

  internal static class HResult
  {
    public const int S_OK = 0;
    public const int CORDBG_S_FUNC_EVAL_HAS_EXCEPTION = 0x0013182C;
    public const int CORDBG_S_FUNC_EVAL_HAS_NO_RESULT = 0x0013182E;
    public const int E_NOTIMPL = unchecked((int) 0x80004001);
    public const int E_FAIL = unchecked((int) 0x80004005);
    public const int E_INVALIDARG = unchecked((int) 0x80070057);
    public const int CORDBG_E_IL_VAR_NOT_AVAILABLE = unchecked((int) 0x80131304);
    public const int CORDBG_E_BAD_REFERENCE_VALUE = unchecked((int) 0x80131305);
    public const int CORDBG_E_FIELD_NOT_AVAILABLE = unchecked((int) 0x80131306);
    public const int CORDBG_E_CODE_NOT_AVAILABLE = unchecked((int) 0x80131309);
  }
}

namespace JetBrains.Debugger.CorApi.SharpGenUtil
{
  using JetBrains.Debugger.CorApi.ComInterop;

  public static class ComObjectEx
  {
    public static T QI<T>(this ComObject comObject) where T : ComObject => comObject?.QueryInterfaceOrNull<T>();

    public static T QIStrong<T>(this ComObject comObject) where T : ComObject => comObject.QueryInterface<T>();

    public static bool Is<T>(this ComObject comObject) where T : ComObject => comObject.QI<T>() != null;

    public static T QIThrowError<T>(this ComObject comObject, string message, Func<string, Exception> error) where T : ComObject =>
      comObject.QI<T>() ?? throw error(message);
  }

  /// <summary>
  /// The value of a function that returns nothing.
  /// </summary>
  public class ICorDebugVoidValue : ICorDebugValue
  {
    public static readonly ICorDebugVoidValue Instance = new ICorDebugVoidValue();

    private ICorDebugVoidValue() : base(new Slot(typeof(void), () => null))
    {
    }
  }
}
