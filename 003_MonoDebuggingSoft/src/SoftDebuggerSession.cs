/*
 * Builds one debugging session around a Mono virtual machine. Its container holds the components
 * registered for the soft debugger type from the client and soft assemblies, plus the session,
 * virtual machine, logger and lifetime. When the lifetime ends, the container is disposed and the
 * event handler is unsubscribed. Hot reload starts during construction only when it is enabled and
 * an entry point is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.HotReload;
using Mono.Debugging.Soft.Breakpoints;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.Values;

namespace Mono.Debugging.Soft;

/// <summary>
/// Sessions over the soft debugger's wire to a Mono debuggee.
/// </summary>
public class SoftDebuggerType : DebuggerType
{
}

public class HotReloadOptions
{
  public bool IsEnabled { get; init; }
  public int Id { get; init; }
  public int Port { get; init; }
  public string[] HostAddresses { get; init; } = new string[0];
}

public class SoftDebuggerSessionOptions
{
  public HotReloadOptions HotReload { get; init; } = new HotReloadOptions();
  public IEvaluationOptions EvaluationOptions { get; init; } = new EvaluationOptions();

  /// <summary>
  /// The method the program starts in, where hot reload begins.
  /// </summary>
  public EntryPoint EntryPoint { get; init; }
}

/// <summary>
/// A debugger session of a Mono debuggee: its components, created for the soft debugger type with the session, see the virtual machine's
/// events: type loads go to the runtime events manager, breakpoints to the breakpoint handlers.
/// </summary>
public class SoftDebuggerSession : IDebuggerSession
{
  public SoftDebuggerSession(Lifetime lifetime, VirtualMachine virtualMachine, SoftDebuggerSessionOptions options, ILogger logger)
  {
    VirtualMachine = virtualMachine;
    Options = options;
    var builder = new ContainerBuilder();
    builder.RegisterComponents(typeof(SoftDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(SoftDebuggerSession).Assembly});
    // Registered both as itself and as IDebuggerSession, so components can depend on either.
    builder.RegisterInstance(this).As<IDebuggerSession>().AsSelf();
    builder.RegisterInstance(virtualMachine);
    builder.RegisterInstance(logger);
    // Registered through a delegate, so any component that takes a Lifetime receives the session's
    // lifetime.
    builder.Register(_ => lifetime);
    Components = builder.Build();
    lifetime.OnTermination(Components.Dispose);
    // The container is built before subscribing, so an event that arrives straight away can
    // already resolve components.
    virtualMachine.EventReceived += OnEvent;
    lifetime.OnTermination(() => virtualMachine.EventReceived -= OnEvent);
    // The delegate passed on gives the hot reload manager the frame of an evaluation context.
    if (options.HotReload.IsEnabled && options.EntryPoint != null)
      Components.Resolve<HotReload.SoftHotReloadManager>().Start(options.EntryPoint, context => context.Frame);
  }

  public IContainer Components { get; }
  public VirtualMachine VirtualMachine { get; }
  public SoftDebuggerSessionOptions Options { get; }
  public IEvaluationOptions EvaluationOptions => Options.EvaluationOptions;
  public SoftThreadsManager ThreadsManager => Components.Resolve<SoftThreadsManager>();
  public SoftDebuggerAppDomainsManager AppDomainsManager => Components.Resolve<SoftDebuggerAppDomainsManager>();
  public SoftObjectValueAdaptor Adapter => Components.Resolve<SoftObjectValueAdaptor>();
  public bool IsCustomNotificationEnabled { get; private set; }

  public void SetEnableCustomNotification(bool enabled) => IsCustomNotificationEnabled = enabled;

  private void OnEvent(Event @event)
  {
    switch (@event)
    {
      case TypeLoadEvent typeLoad:
        // Resolved from the container for each event. Event kinds other than the two shown are
        // ignored.
        Components.Resolve<RuntimeEvents.ISoftRuntimeEventsManager>().TypeLoaded.Fire(typeLoad.Type);
        break;
      case BreakpointEvent breakpoint:
        // Any stops at the first handler that returns true, so later handlers never see an event
        // that was already claimed. The result itself is discarded.
        Components.Resolve<IEnumerable<IBreakpointHandler>>().Any(handler => handler.HandleBreakpoint(breakpoint));
        break;
    }
  }
}
