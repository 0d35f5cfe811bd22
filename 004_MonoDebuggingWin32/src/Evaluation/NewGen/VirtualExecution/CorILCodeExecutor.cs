/*
 * Runs a method's IL through an interpreter against a paused stack frame and wraps the result as
 * an ICorValue. ExecuteMethod builds one interpreter context from the frame, the evaluation
 * options, CLR arithmetic, the execution data's extra assembly and metadata loader, and the
 * injected user objects and synthetic variable manager. The concrete type of the execution data
 * then picks the run: a plain method run for method data, or a run in the context of a this object
 * for type data.
 */
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using Mono.Debugging.Backend.SyntheticVariable;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  using Mono.Debugging.Autofac;

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorILCodeExecutor : IILCodeExecutor<ICorValue>
  {
    readonly IUserObjects<ICorValue> myUserObjects;
    readonly SyntheticVariableManager<ICorValue> mySyntheticVariablesSupport;

    public CorILCodeExecutor(IUserObjects<ICorValue> userObjects, SyntheticVariableManager<ICorValue> corSyntheticVariablesSupport)
    {
      myUserObjects = userObjects;
      mySyntheticVariablesSupport = corSyntheticVariablesSupport;
    }

    public ICorValue ExecuteMethod(IStackFrame frame, ExecutionDataBase executionData, IEvaluationOptions options)
    {
      // Only frames with an IL view can be interpreted; any other frame falls through to the
      // invalid-state error at the end.
      if (frame.CorILFrame() != null)
      {
        var context = new CorInterpreterContext(frame, options, ClrArithmetic.Instance, executionData.AdditionalAssemblyToLoad, executionData.MetadataLoader, myUserObjects, mySyntheticVariablesSupport);
        // Method data is checked before type data; data of neither kind also ends in the error
        // below, even in an IL frame.
        var methodExecutionData = executionData as MethodExecutionData;
        if (methodExecutionData is not null)
        {
          var returnValue = new ILCodeInterpreter<ICorDebugValue>(context, executionData.MetadataLoader)
            .ExecuteMethod(executionData.Method, executionData.MethodBody, methodExecutionData.ContextMethod);
          // A null result is mapped to the void value singleton, so callers always receive a
          // non-null ICorValue.
          return returnValue is null ? SimpleCorValue.Create(ICorDebugVoidValue.Instance) : SimpleCorValue.Create(returnValue);
        }

        if (executionData is TypeExecutionData<ICorValue> typeExecutionData)
        {
          // The wrapped debugger value is unwrapped so its type and reference interfaces can be
          // queried.
          var thisObject = typeExecutionData.ThisObject.Value;
          var classOrValueType = thisObject.Type();
          var pointerValue = thisObject.QI<ICorDebugReferenceValue>();
          // The dereference happens only when the value is a reference and its type is
          // pointer-like; otherwise the value is passed as it is.
          if (pointerValue != null && CorMetadataUtil.IsPointerLike(classOrValueType))
          {
            // Skip indirection layer of value class
            thisObject = pointerValue.Dereference();
          }

          var returnValue = new ILCodeInterpreter<ICorDebugValue>(context, executionData.MetadataLoader)
            .ExecuteMethodInTypeContext(executionData.Method, executionData.MethodBody, thisObject);
          return returnValue is null ? SimpleCorValue.Create(ICorDebugVoidValue.Instance) : SimpleCorValue.Create(returnValue);
        }
      }

      // Reached for non-IL frames and for execution data that is neither method nor type data.
      throw InterpreterErrors.InvalidStateError("Cannot evaluate inside non-IL frame");
    }
  }
}
