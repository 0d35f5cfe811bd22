/*
 * Allocates a one-dimensional array in the debuggee through ICorDebugEval2. The element is a full
 * ICorDebugType rather than an element kind plus class, so a generic instantiation can serve as
 * the element type. A failing HRESULT raises an error with the requested size.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorNewParametrizedArrayCall : CorCall
  {
    private readonly ICorDebugType myElemType;
    private readonly int mySize;
    
    
    public CorNewParametrizedArrayCall(CorDebuggerSession session, ICorDebugType elemType, int size,
      IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval)
    {
      myElemType = elemType;
      mySize = size;
    }

    protected override void RuntimeInvoke()
    {
      var count = (uint)mySize;
      // The QueryInterface cast to ICorDebugEval2 is needed because the parameterized array API
      // lives only there; the call requests rank 1 with the given length.
      HResultsEx.AssertSucceeded(_eval.QueryInterface<ICorDebugEval2>().NewParameterizedArray(myElemType, 1, count, 0),
        $"Could not create a new array of size {mySize:N0}.");
    }

    protected override string GetDescription()
    {
      var elemTypeName = myElemType.GetMetadataType(Session).FullName;
      return $"NewParametrizedArray size: {mySize}, myElemType:{elemTypeName}";
    }
  }
}
