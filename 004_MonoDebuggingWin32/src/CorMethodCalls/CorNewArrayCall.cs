/*
 * Asks the runtime, through the evaluator, to allocate a one-dimensional array in the debuggee
 * with a given element type, optional element class and length. A failing HRESULT raises an error
 * that quotes the requested size. The description names the element class, or "null", for logging.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorNewArrayCall : CorCall
  {
    private readonly CorElementType myElemType;
    /// <summary>
    /// May be null; GetDescription then prints "null" instead of reading metadata.
    /// </summary>
    [CanBeNull] private readonly ICorDebugClass myCorElemClass;
    private readonly int mySize;


    public CorNewArrayCall(CorDebuggerSession corDebuggerSession, CorElementType elemType,
      [CanBeNull] ICorDebugClass corElemClass, int size, IThread thread, IValueFetchOptions options,
      ICorDebugEval eval)
      : base(corDebuggerSession, thread, options, eval)
    {
      myElemType = elemType;
      myCorElemClass = corElemClass;
      mySize = size;
    }

    protected override void RuntimeInvoke()
    {
      // The runtime call takes an unsigned count; the call below asks for rank 1 with this single
      // length.
      var count = (uint)mySize;
      var corDebugEval = _eval.QueryInterface<ICorDebugEval>();
      HResultsEx.AssertSucceeded(corDebugEval.NewArray(myElemType, myCorElemClass, 1, count, 0),
        $"Could not create a new array of size {mySize:N0}.");
    }

    protected override string GetDescription()
    {
      var elemClassName = myCorElemClass?.GetMetadataType(Session).FullName ?? "null";
      return $"NewArray size: {mySize}, myCorElemClass: {elemClassName}, elemType: {myElemType}";
    }
  }
}
