using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Backend.CallStacks.Async
{
  /// <summary>
  /// The state machine of an async method that waits, and the state it waits in.
  /// </summary>
  public class AsyncStateMachineHolder<TValue>
  {
    public AsyncStateMachineHolder(IValueReference<TValue> stateMachine, int state)
    {
      StateMachine = stateMachine;
      State = state;
    }

    public IValueReference<TValue> StateMachine { get; }
    public int State { get; }
  }

  /// <summary>
  /// A frame of an async method that waits for the one below it: it has no frame of its own on the thread, and is
  /// shown over the physical frame it was found from.
  /// </summary>
  public class AsyncStackFrame<TFrame> : StackFrame<TFrame> where TFrame : class
  {
    public AsyncStackFrame(StackFrame<TFrame> physicalFrame, int index, object asyncStateMachineHolder,
      IEnumerable<IFrameValuesProvider<TFrame>> valuesProviders, IFramePhysicalAdapterFactory<TFrame> adapterFactory)
      : base(physicalFrame.Frame, index, physicalFrame.CallStack, physicalFrame.DebuggerSession, physicalFrame, valuesProviders, adapterFactory,
        physicalFrame.FrameCalculationOptions)
    {
      AsyncStateMachineHolder = asyncStateMachineHolder;
    }

    public object AsyncStateMachineHolder { get; }
  }

  /// <summary>
  /// Values of async frames: their context is that of the physical frame they were found from.
  /// </summary>
  public abstract class AsyncFrameValuesProvider<TFrame, TContext, TValue> : GenericFrameValuesProvider<TFrame, TContext, TValue> where TFrame : class
  {
    protected AsyncFrameValuesProvider(ILogger logger) : base(logger)
    {
    }

    public override bool IsApplicable(IStackFrame<TFrame> frame) => frame is AsyncStackFrame<TFrame>;
  }

  /// <summary>
  /// Finds the async frames that wait on a MoveNext frame: the state machine's builder holds the task, whose
  /// continuation is the state machine of the awaiting method, and so on up the chain.
  /// </summary>
  public abstract class AsyncFramesProviderBase<TFrame, TContext, TType, TValue> where TFrame : class where TValue : class
  {
    protected AsyncFramesProviderBase(ILogger logger)
    {
      Logger = logger;
    }

    protected ILogger Logger { get; }

    [Injected]
    public IDebuggerSession Session { get; protected internal set; }

    protected abstract bool IsFrameMoveNextMethod(StackFrame<TFrame> frame);

    protected abstract TContext CreateEvaluationContext(IStackFrame<TFrame> frame);
  }
}
