/*
 * Checks the hot reload start on reaching the entry point. The options enable hot reload with port
 * 5005 and two host addresses, and name Main(string[]) as the entry method. Reaching Other must
 * not start an agent with that port. Reaching Main must start one with the options' port and
 * hosts, and reaching Main again must not replace it.
 */
using System;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.HotReload;
using Mono.Debugging.Soft;
using Xunit;
using HotReloadAgent = JetBrains.HotReloadAgent.HotReloadAgent;

namespace Tests.DebuggingSoft
{
  public class HotReloadTests
  {
    /// <summary>
    /// Main has two overloads, and the entry point names the one taking string[]. Stop picks that
    /// same overload by its parameter count of one.
    /// </summary>
    private const string Source = @"namespace HotTarget
{
  public class Program
  {
    public static void Main(string[] args) { }
    public static void Main(int code, int other) { }
    public static void Other() { }
  }
}
";

    [Fact]
    public void TheEntryTypesLoadSetsABreakpointWhereTheAgentStartsOnceWithThePortAndHostsOfTheOptions()
    {
      var options = new SoftDebuggerSessionOptions
      {
        HotReload = new HotReloadOptions {IsEnabled = true, Id = 7, Port = 5005, HostAddresses = new[] {"localhost", "127.0.0.1"}},
        EntryPoint = new EntryPoint("HotTarget.Program", "Main", new[] {"System.String[]"})
      };
      using var debuggee = new Debuggee(Source, "HotReloaded", options);

      var other = debuggee.Stop("HotTarget.Program", "Other", null, new object[0]).Frame.Frame;
      debuggee.VirtualMachine.Reach(other);
      // Last may still be null here, so ?. keeps the check from throwing.
      Assert.NotEqual(5005, HotReloadAgent.Last?.Port);

      var main = debuggee.Stop("HotTarget.Program", "Main", null, new object[] {new string[0]}).Frame.Frame;
      debuggee.VirtualMachine.Reach(main);
      var agent = HotReloadAgent.Last;
      Assert.Equal(5005, agent.Port);
      Assert.Equal(new[] {"localhost", "127.0.0.1"}, agent.Hosts);

      debuggee.VirtualMachine.Reach(main);
      // The same agent instance shows that a second arrival at Main started no new agent.
      Assert.Same(agent, HotReloadAgent.Last);
    }
  }
}
