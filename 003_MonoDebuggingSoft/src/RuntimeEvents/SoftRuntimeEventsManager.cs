/*
 * Carries type load notifications from the session's event handler to subscribers through one
 * signal held by a session component.
 */
using JetBrains.Collections.Viewable;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Soft.RuntimeEvents;

public interface ISoftRuntimeEventsManager
{
  ISignal<TypeMirror> TypeLoaded { get; }
}

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftRuntimeEventsManager : ISoftRuntimeEventsManager
{
  public ISignal<TypeMirror> TypeLoaded { get; } = new Signal<TypeMirror>();
}
