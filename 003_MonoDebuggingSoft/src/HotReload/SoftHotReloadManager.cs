/*
 * Injects a hot reload agent into a soft-debugged process. SetEntryPoint waits for the entry
 * point's type to load, picks a method with the given name and parameter types, and puts a
 * breakpoint at IL offset 0; the method, callback and request are kept in fields. When that
 * breakpoint is hit, HandleBreakpoint builds an evaluation context from the thread's top frame and
 * runs the callback. It then calls the agent type's static Create in the debuggee with the
 * configured port and host addresses. The first success notifies SoftHotReloadOperations;
 * GetAssembliesToLoad lists the agent and its dependencies.
 */
using System;
using System.Linq;
using System.Reflection;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.HotReload;
using Mono.Debugging.Client.Requests;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Soft.Breakpoints;
using Mono.Debugging.Soft.RuntimeEvents;
using Mono.Debugging.Soft.Utils;
using StackFrame = Mono.Debugger.Soft.StackFrame;
using ThreadMirror = Mono.Debugger.Soft.ThreadMirror;
using TypeMirror = Mono.Debugger.Soft.TypeMirror;
using Value = Mono.Debugger.Soft.Value;

namespace Mono.Debugging.Soft.HotReload;

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftHotReloadManager : HotReloadManagerBase<SoftEvaluationContext, TypeMirror, Value>,
  IBreakpointHandler
{
  private readonly Lifetime myLifetime;
  private readonly SoftDebuggerSession mySession;
  private readonly SoftHotReloadOperations mySoftHotReloadOperations;
  private readonly ISoftRuntimeEventsManager myRuntimeEventsManager;

  /// A method where we inserted breakpoint for injecting HotReload Agent. May be null in case we don't have required
  /// type debugging symbols
  [CanBeNull] private MethodMirror myEntryPointMethod;

  [CanBeNull] private Func<SoftEvaluationContext, bool> myOnBreakpoint;

  private BreakpointEventRequest myRequest;

  /// <summary>
  /// Becomes true only after a successful injection and is never reset; until then every breakpoint
  /// event is examined again, so a failed attempt is retried on the next hit.
  /// </summary>
  private bool myAlreadyProcessed;

  public SoftHotReloadManager(Lifetime lifetime, ILogger logger, SoftDebuggerSession session,
    SoftHotReloadOperations softHotReloadOperations, ISoftRuntimeEventsManager runtimeEventsManager,
    IDebuggingHelper<Value> debuggingHelper)
    : base(lifetime, logger, session, runtimeEventsManager, debuggingHelper)
  {
    myLifetime = lifetime;
    mySession = session;
    mySoftHotReloadOperations = softHotReloadOperations;
    myRuntimeEventsManager = runtimeEventsManager;
  }

  public bool HandleBreakpoint(BreakpointEvent breakpointEvent)
  {
    // After injection, an event is still reported as handled when it came from this manager's
    // request, so later hits of the entry breakpoint are claimed here.
    if (myAlreadyProcessed)
      return breakpointEvent.Request == myRequest;

    var success = DoHandleBreakpoint(breakpointEvent);

    if (success)
      mySoftHotReloadOperations.OnStart(mySession.Options.HotReload.Id);

    myAlreadyProcessed = success;
    return success;
  }

  private bool DoHandleBreakpoint(BreakpointEvent breakpointEvent)
  {
    // Each guard below returns false, which HandleBreakpoint reports as unhandled and leaves
    // myAlreadyProcessed false.
    if (!mySession.Options.HotReload.IsEnabled)
      return false;

    // Fields are copied to locals so that the null checks and the later uses see the same values.
    var entryPointMethod = myEntryPointMethod;

    if (entryPointMethod == null)
      return false;

    var onBreakpoint = myOnBreakpoint;

    if (onBreakpoint == null)
      return false;

    // Both the method id and the exact request must match; a breakpoint in the same method from
    // another request is skipped.
    if (breakpointEvent.Method.Id != entryPointMethod.Id)
    {
      Logger.Info($"Received break event, but for another method: {breakpointEvent.Method.Name}. Skip");
      return false;
    }

    if (breakpointEvent.Request != myRequest)
    {
      Logger.Info($"Received unexpected break event request for method: {breakpointEvent.Method.Name}. Skip");
      return false;
    }

    Logger.Info("Received expected entry point breakpoint");

    var thread = mySession.ThreadsManager.GetThread(breakpointEvent.Thread);
    var frame = thread.CallStack.TopFrame;

    if (frame == null)
      return false;

    // The evaluation context is built from the top frame of the thread stopped on the entry
    // breakpoint.
    var context = (SoftEvaluationContext)((IStackFrameInternal)frame).CreateEvaluationContext(mySession.Options.EvaluationOptions);

    try
    {
      // A callback that returns false or throws aborts injection before the agent type is looked
      // up.
      if (!onBreakpoint(context))
        return false;
    }
    catch (Exception e)
    {
      Logger.Error(e, "Failed to process breakpoint");
      return false;
    }

    var typeName = Assertion.NotNull(typeof(JetBrains.HotReloadAgent.HotReloadAgent).FullName);
    // Forces the agent type to load and waits for it; more than one match is logged, but the first
    // one is used.
    var types = TypeMirrorUtil.ForceGetTypesForName(mySession.AppDomainsManager, typeName, forceLoadType: true, waitUntilTypesAreaLoaded: true).ToArray();
    var type = types.FirstOrDefault();

    if (type == null)
    {
      Logger.Error($"Could not find {typeName} type in runtime.");
      return false;
    }

    if (types.Length != 1)
      Logger.Error($"{typeName} types count == {types.Length}.");

    try
    {
      // Port and host addresses from the session options become debuggee values so they can be
      // passed to Create.
      var port = mySession.Adapter.CreateValue(context, mySession.Options.HotReload.Port);
      var hosts = mySession.Adapter.CreateValue(context, mySession.Options.HotReload.HostAddresses);
      // Create is invoked with a timeout of 10000, and the result is awaited synchronously; a null
      // agent counts as failure.
      var agent = mySession.Adapter.Invocator
        .InvokeStaticMethod(context.WithTimeout(10000), type, "Create", port, hosts)
        .Result;

      if (agent == null)
      {
        Logger.Error($"Failed to initialize {typeName}");
        return false;
      }
    }
    catch (Exception e)
    {
      // An exception from Create is logged and the breakpoint is not taken as handled, so hot
      // reload is not reported as started.
      Logger.Error(e, "Failed to create initialize HotReloadAgent");
      return false;
    }

    return true;
  }

  protected override void SetEntryPoint(EntryPoint entryPoint, Func<SoftEvaluationContext, bool> onBreakpoint)
  {
    // A type load request filtered to the entry point's type name lets the method be found once
    // that type is loaded in the debuggee.
    var newRequest = mySession.VirtualMachine.CreateTypeLoadRequest();
    var (type, methodName, parameters) = entryPoint;
    newRequest.TypeNameFilter = type.WrapInArray();
    newRequest.Enable();
    // Returning true from the handler ends this subscription. The load request is disabled on the
    // first type with a matching name, even if none of its methods then match.
    myRuntimeEventsManager.TypeLoaded.AdviseUntil(myLifetime, typeMirror =>
    {
      if (typeMirror.FullName != type)
        return false;

      newRequest.Disable();
      Logger.Info($"Received type load even for type: {type}");

      foreach (var method in typeMirror.GetMethods())
      {
        if (method.Name != methodName)
          continue;


        // Matching is by containment only: every expected parameter type name must appear among
        // the method's parameter types, ignoring order and extra parameters. Example: expected
        // {System.String} accepts a method taking (System.Int32, System.String).
        var actualParameters = method.GetParameters().Select(x => x.ParameterType.FullName).ToJetHashSet();
        var parametersMismatch = parameters.Any(x => !actualParameters.Contains(x));

        if (parametersMismatch)
        {
          var expectedParameters = parameters.Join(", ");
          var actual = actualParameters.Join(", ");
          Logger.Info(
            $"Found method with name: {methodName}, but incorrect parameters. Expected: {expectedParameters}, Actual: {actual}");
          continue;
        }

        myEntryPointMethod = method;
        myOnBreakpoint = onBreakpoint;

        // We will inject breakpoints on load method for which we want to inject our HotReloadAgent
        // After we get breakpoint event we will initialize our agent in "HandleBreakpoint" method
        myRequest = mySession.VirtualMachine.CreateBreakpointRequest(method, 0L);

        myRequest.Enable();

        Logger.Info($"Found method for EntryPoint: {entryPoint}. Breakpoint inserted");
        return true;
      }

      return false;
    });
  }


  /// <summary>
  /// Yields each dependency assembly of the agent first, then the path of the agent's own assembly.
  /// </summary>
  protected override System.Collections.Generic.IEnumerable<string> GetAssembliesToLoad()
  {
    foreach (var dependencyAssembly in JetBrains.HotReloadAgent.HotReloadAgent.GetDependencyAssemblies())
      yield return dependencyAssembly;

    yield return typeof(JetBrains.HotReloadAgent.HotReloadAgent).Assembly.Location;
  }
}
