/*
 * The session holds the debugger object and the process, which are set after construction through
 * SetICorDebug and SetICorDebugProcess or by attaching. Its components are resolved from the
 * injected container each time a property is read, so none of them can be used before Components
 * is set. Setting the process subscribes breakpoint and edit-and-continue remap callbacks for the
 * session's lifetime and clears the cached thread wrappers. Allocations in the debuggee, such as
 * strings, arrays and objects without a constructor, are built as call objects and run at once on
 * the context's thread and eval. Breakpoints go to the early handlers. StepOver collects listener
 * data and then issues a range step. CorEventProcessor carries the remap-complete signal.
 * CoreClrDebuggerSession narrows attach ids to 32 bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.StartInfos;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Steppers;
using Threading;
using TypeSystem;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// A session over ICorDebug: the debugger object and the process it debugs, the session's components, and the
  /// calls it makes in the debuggee. Created by the component container with the components of its runtime.
  /// </summary>
  public abstract class CorDebuggerSession : IDebuggerSession
  {
    protected CorDebuggerSession(Lifetime lifetime, [NotNull] ILogger logger, IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider, IRazorFilePathResolverManager razorPathResolverManager,
      IStackWalkerFactory stackWalkerFactory)
    {
      Lifetime = lifetime;
      Logger = logger;
      HashChecker = hashCheckerProvider;
      // Both are bound to the session's lifetime and end with it.
      QueuedTasks = new QueuedTasks(lifetime, logger);
      EventProcessor = new CorEventProcessor(lifetime);
    }

    public Lifetime Lifetime { get; }
    public ILogger Logger { get; }
    public ISourceHashCheckerProvider HashChecker { get; }
    public QueuedTasks QueuedTasks { get; }
    public CorEventProcessor EventProcessor { get; }
    /// <summary>
    /// Replaceable defaults. NewObjectNoCtor falls back to EvaluationOptions when it is given no
    /// options.
    /// </summary>
    public IEvaluationOptions EvaluationOptions { get; set; } = new EvaluationOptions();
    public CorDebuggerSessionOptions Options { get; set; } = new CorDebuggerSessionOptions();
    public bool IsCustomNotificationEnabled { get; private set; }
    public void SetEnableCustomNotification(bool enabled) => IsCustomNotificationEnabled = enabled;

    /// <summary>
    /// The container that created the session; the session's components are taken from it.
    /// </summary>
    [Injected]
    public ILifetimeScope Components { get; protected internal set; }

    /// <summary>
    /// CorDebug is null until SetICorDebug runs, and CorProcess until SetICorDebugProcess runs.
    /// CorDebugAttachPid needs CorDebug to be set first.
    /// </summary>
    [CanBeNull] public ICorDebug CorDebug { get; private set; }
    [CanBeNull] public ICorDebugProcess CorProcess { get; private set; }

    /// <summary>
    /// Each read resolves again from the container; whether the same instance comes back depends on
    /// its registration.
    /// </summary>
    public CorDebuggingHelper DebuggingHelper => Components.Resolve<CorDebuggingHelper>();
    public CorObjectAdaptor Adapter => Components.Resolve<CorObjectAdaptor>();
    public ITypeUniverse TypeUniverse => Components.Resolve<ITypeUniverse>();
    public ModuleMetadataStorage MetadataStorage => Components.Resolve<ModuleMetadataStorage>();
    public CorAppDomainsInfo AppDomainsManager => Components.Resolve<CorAppDomainsInfo>();
    public ActiveStatementsRemappingManager ActiveStatementsRemappingManager => Components.Resolve<ActiveStatementsRemappingManager>();

    [CanBeNull]
    public IMetadataAssemblyInternals GetMetadataForModule(ICorDebugModule module) => MetadataStorage.GetMetadataForModule(module);

    /// <summary>
    /// The reader comes from the per-module cache, which opens the PDB on the first request for the
    /// module.
    /// </summary>
    [CanBeNull]
    public IManagedSymbolReader GetReaderForModule(ICorDebugModule module, bool canGetDebugInfoFromHost = false) =>
      AppDomainsManager.GetOrCreateModuleInfo(module).Reader;

    public void SetICorDebug(ICorDebug corDebug)
    {
      CorDebug = corDebug;
    }

    public void SetICorDebugProcess(ICorDebugProcess process)
    {
      CorProcess = process;
      // The handler is kept in a local so that the same delegate instance is removed at
      // termination. A fresh lambda in the -= call would not match the subscribed one.
      Action<ICorDebugThread, ICorDebugBreakpoint> onBreakpoint = (thread, breakpoint) => OnBreakpoint(thread, breakpoint);
      process.Breakpoint += onBreakpoint;
      Lifetime.OnTermination(() => process.Breakpoint -= onBreakpoint);
      // Thread wrappers from before this process was set are dropped.
      ResetTimeStampHandlesAndThreads();
      // Remap opportunities go to the remapping manager together with this session. Remap
      // completions are forwarded to the EventProcessor signal, and both subscriptions end with
      // the lifetime.
      process.AdviseFunctionRemap(Lifetime, e => ActiveStatementsRemappingManager.OnFunctionRemapOpportunity(this, e), EventProcessor.OnFunctionRemapCompleteCalled.Fire);
    }

    protected void CorDebugAttachPid(uint processId)
    {
      // The false argument asks for a managed-only attach without Win32 debugging. A failing
      // HRESULT throws before any process is stored.
      HResultsEx.AssertSucceeded(CorDebug.DebugActiveProcess(processId, false, out var process), $"ICorDebug.DebugActiveProcess({processId})");
      SetICorDebugProcess(process);
    }

    /// <summary>
    /// Values and threads that the debuggee gave before it ran again are stale: the threads are taken anew.
    /// </summary>
    public void ResetTimeStampHandlesAndThreads()
    {
      // After clearing, GetThread creates new wrappers on demand.
      myThreads.Clear();
    }

    /// <summary>
    /// Keyed by the thread object and not locked, so all access is expected from one thread at a
    /// time.
    /// </summary>
    private readonly Dictionary<ICorDebugThread, CorThread> myThreads = new Dictionary<ICorDebugThread, CorThread>();

    public IThread<ICorDebugThread> GetThread(ICorDebugThread thread)
    {
      // One wrapper per thread object: repeated calls between resets return the same wrapper.
      if (!myThreads.TryGetValue(thread, out var result))
        myThreads[thread] = result = new CorThread(thread);
      return result;
    }

    protected static void AssertMTA()
    {
      // Only STA is rejected; MTA and unknown apartment states pass.
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        throw new InvalidOperationException("ICorDebug is used from a multithreaded apartment only.");
    }

    public void Run([NotNull] DebuggerStartInfo startInfo) => OnRun(startInfo);
    public void AttachToProcess([NotNull] ProcessInfo processInfo) => OnAttachToProcess(processInfo);

    protected virtual void OnRun(DebuggerStartInfo startInfo) => throw new NotSupportedException($"{GetType().Name} does not start programs");

    protected abstract void OnAttachToProcess(long processId);

    protected virtual void OnAttachToProcess(ProcessInfo processInfo)
    {
      // A missing id is rejected before any attach. Otherwise the id goes to the abstract long
      // overload.
      if (!processInfo.Id.HasValue)
        throw new ArgumentException("Process id cannot be null");
      OnAttachToProcess(processInfo.Id.Value);
    }

    public virtual void OnDebugDump(DebugDumpStartInfo startInfo) => throw new NotSupportedException($"{GetType().Name} does not open dumps");

    /// <summary>
    /// Copies the variables so callers can change the result without touching startInfo. A null set
    /// gives an empty dictionary.
    /// </summary>
    protected static IDictionary<string, string> GetEnvVariables(DebuggerStartInfo startInfo) =>
      new Dictionary<string, string>(startInfo.EnvironmentVariables ?? new Dictionary<string, string>());

    protected static bool OnRun_SelectOutputRedirection(DebuggerStartInfo startInfo) => startInfo.RedirectOutput;

    /// <summary>
    /// Runs the call in the debuggee and gives its result.
    /// </summary>
    public ICorDebugValue RuntimeInvoke(CorEvaluationContext context, CorCall call) => call.Invoke();

    /// <summary>
    /// Each of these allocators wraps the context's thread, passes the context's options and eval
    /// into a call object, and runs it synchronously.
    /// </summary>
    public ICorDebugValue NewString(CorEvaluationContext context, string value) =>
      RuntimeInvoke(context, new CorNewStringCall(this, value, GetThread(context.Thread), context.Options, context.Eval));

    public ICorDebugValue NewArray(CorEvaluationContext context, CorElementType elementType, [CanBeNull] ICorDebugClass elementClass, int size) =>
      RuntimeInvoke(context, new CorNewArrayCall(this, elementType, elementClass, size, GetThread(context.Thread), context.Options, context.Eval));

    public ICorDebugValue NewParametrizedArray(CorEvaluationContext context, ICorDebugType elementType, int size) =>
      RuntimeInvoke(context, new CorNewParametrizedArrayCall(this, elementType, size, GetThread(context.Thread), context.Options, context.Eval));

    /// <summary>
    /// Passes an empty type-argument list and a fresh eval created on the given thread.
    /// </summary>
    public ICorDebugValue NewObjectNoCtor(ICorDebugClass valueClass, ICorDebugThread thread, [CanBeNull] IValueFetchOptions options) =>
      new CorNewObjectNoConstructorCall(this, valueClass, new ICorDebugType[0], GetThread(thread), options ?? EvaluationOptions, thread.CreateEval()).Invoke();

    /// <summary>
    /// The debuggee stopped at a breakpoint: the components that set it for themselves take it first; false leaves the stop to the user.
    /// </summary>
    public bool OnBreakpoint(ICorDebugThread thread, ICorDebugBreakpoint breakpoint) =>
      Components.Resolve<IEnumerable<IEarlyBreakpointHandler>>().Any(handler => handler.TryHandleBreakpoint(thread, breakpoint));

    /// <summary>
    /// Steps the thread over the statement at its IP: what the last step collected is dropped, and the step listeners are told before the
    /// debuggee runs the statement.
    /// </summary>
    public void StepOver(ICorDebugThread thread)
    {
      // Return values collected by an earlier step are cleared before the next step starts.
      Components.Resolve<Steppers.Impl.ReturnValueManager>().ClearReturnValueInfo();
      var frame = thread.GetActiveFrame();
      // With no active frame there is no statement range, and listeners see a context without one.
      var context = new CorStepContext(thread, frame, frame == null ? null : CorStepContext.StatementRange(frame, this));
      foreach (var listener in Components.Resolve<IEnumerable<IStepListener<ICorDebugThread, CorStepContext>>>())
        listener.BeforeStepOver(context);
      HResultsEx.AssertSucceeded(thread.CreateStepper(out var stepper), "ICorDebugThread.CreateStepper");
      // With no current sequence point the stepper gets an empty range list.
      var ranges = context.CurrentSequencePoint is { } range ? new[] {range} : new COR_DEBUG_STEP_RANGE[0];
      // The false argument steps over calls instead of into them.
      HResultsEx.AssertSucceeded(stepper.StepRange(false, ranges, (uint) ranges.Length), "ICorDebugStepper.StepRange");
    }

    private class CorThread : IThread<ICorDebugThread>
    {
      public CorThread(ICorDebugThread thread)
      {
        Thread = thread;
      }

      public ICorDebugThread Thread { get; }
    }
  }

  /// <summary>
  /// The debuggee's callbacks as the session's components listen to them.
  /// </summary>
  public class CorEventProcessor
  {
    public CorEventProcessor(Lifetime lifetime)
    {
      // The signal ends with the session's lifetime and is named after its property.
      OnFunctionRemapCompleteCalled = new Signal<CorFunctionRemapCompleteEventArgs>(lifetime, nameof(OnFunctionRemapCompleteCalled));
    }

    public ISignal<CorFunctionRemapCompleteEventArgs> OnFunctionRemapCompleteCalled { get; }
  }

  /// <summary>
  /// Sessions over the cross-platform runtime, attached to through the debugger shim beside the runtime.
  /// </summary>
  public abstract class CoreClrDebuggerSession : CorDebuggerSession
  {
    protected CoreClrDebuggerSession(Lifetime lifetime, [NotNull] ILogger logger, IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider, IRazorFilePathResolverManager razorPathResolverManager, IStackWalkerFactory stackWalkerFactory)
      : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, razorPathResolverManager, stackWalkerFactory)
    {
    }

    /// <summary>
    /// Defaults to 30 seconds and can be changed per session.
    /// </summary>
    public TimeSpan RuntimeLoadTimeout { get; set; } = TimeSpan.FromSeconds(30);

    [Injected]
    public Utils.ICoreClrBinariesLocator CoreClrBinariesLocator { get; protected internal set; }

    /// <summary>
    /// The cast keeps only the low 32 bits of the id.
    /// </summary>
    protected override void OnAttachToProcess(long processId) => AttachToProcess((uint) processId);

    protected abstract void AttachToProcess(uint procId);
  }
}
