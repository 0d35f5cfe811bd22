/*
 * Empty hook, called with the hot reload id after agent injection succeeds.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.HotReload;

namespace Mono.Debugging.Soft.HotReload;

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftHotReloadOperations
{
  public virtual void OnStart(int id)
  {
  }
}
