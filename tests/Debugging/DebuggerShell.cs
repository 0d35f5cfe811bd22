using System;
using Autofac;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;

namespace Tests.Debugging
{
  /// <summary>
  /// The components of a debugger session of the given type, created as the session creates them.
  /// </summary>
  internal static class DebuggerShell
  {
    public static IContainer Create(Lifetime lifetime, Type debuggerType = null, Action<ContainerBuilder> register = null)
    {
      var builder = new ContainerBuilder();
      builder.RegisterComponents(debuggerType ?? typeof(DebuggerType), new[] {typeof(DebuggerType).Assembly});
      builder.RegisterInstance(Logger.GetLogger(typeof(DebuggerShell))).As<ILogger>();
      builder.Register(_ => lifetime);
      register?.Invoke(builder);
      var container = builder.Build();
      lifetime.OnTermination(container.Dispose);
      return container;
    }
  }
}
