using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;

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

    [Injected]
    public IEnumerable<IFrameValuesProvider<TFrame>> ValuesProviders { get; protected internal set; }

    [Injected]
    public IFramePhysicalAdapterFactory<TFrame> AdapterFactory { get; protected internal set; }

    protected abstract bool IsFrameMoveNextMethod(StackFrame<TFrame> frame);

    protected abstract TContext CreateEvaluationContext(IStackFrame<TFrame> frame);

    /// <summary>
    /// The async frames that wait on the frame, the nearest first, numbered after it: none unless it runs a state machine's MoveNext.
    /// Each state machine's builder holds its task, and the task's continuation holds the awaiting state machine in its box, directly
    /// or through the delegate or the await continuation that runs it. The chain ends where a link is missing or cannot be read;
    /// reading it never runs code in the debuggee.
    /// </summary>
    public IReadOnlyList<AsyncStackFrame<TFrame>> GetAsyncFrames(StackFrame<TFrame> frame)
    {
      var frames = new List<AsyncStackFrame<TFrame>>();
      if (!IsFrameMoveNextMethod(frame))
        return frames;
      var options = Session.EvaluationOptions.WithOverridden(fetchOptions => fetchOptions.AllowTargetInvoke = false);
      var stateMachine = (frame.PhysicalAdapter as IFramePhysicalAdapter<TValue>)?.GetThis()?.AsObjectNoThrow(options);
      while (Field(Field(stateMachine, "<>t__builder", options), "m_task", options) is { } task)
      {
        var continuation = Field(task, "m_continuationObject", options);
        for (var hop = 0; continuation != null && FieldReference(continuation, "StateMachine") == null && hop < 3; hop++)
          continuation = Field(continuation, "_target", options) ?? Field(continuation, "m_action", options);
        var stateMachineReference = continuation == null ? null : FieldReference(continuation, "StateMachine");
        stateMachine = stateMachineReference?.AsObjectNoThrow(options);
        if (stateMachine == null || FieldReference(stateMachine, "<>1__state")?.GetPrimaryRole(options) is not IPrimitiveValueRole state)
          break;
        var holder = new AsyncStateMachineHolder<TValue>(stateMachineReference, System.Convert.ToInt32(state.GetPrimitive()));
        frames.Add(new AsyncStackFrame<TFrame>(frame, frame.Index + frames.Count + 1, holder, ValuesProviders, AdapterFactory));
      }
      return frames;
    }

    [CanBeNull]
    private static IObjectValueRole<TValue> Field([CanBeNull] IObjectValueRole<TValue> role, string name, IValueFetchOptions options) =>
      role == null ? null : FieldReference(role, name)?.AsObjectNoThrow(options);

    /// <summary>
    /// The instance field of the object's type or of its nearest base that has one of the name.
    /// </summary>
    [CanBeNull]
    private static IValueReference<TValue> FieldReference([NotNull] IObjectValueRole<TValue> role, string name)
    {
      for (var level = role; level != null; level = level.Base)
        if (level.GetInstanceFieldReferences(field => field.Name == name).FirstOrDefault() is { } field)
          return field;
      return null;
    }
  }
}
