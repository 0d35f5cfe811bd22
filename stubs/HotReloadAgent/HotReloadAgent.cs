// Stand-in for the hot reload agent that the debugger starts in the debuggee (JetBrains.HotReloadAgent): it records the port and hosts it
// is created with; applying changes is the agent's own work and is not rebuilt here.
namespace JetBrains.HotReloadAgent
{
  public class HotReloadAgent
  {
    private HotReloadAgent(int port, string[] hosts)
    {
      Port = port;
      Hosts = hosts;
    }

    public int Port { get; }
    public string[] Hosts { get; }

    /// <summary>
    /// The agent created last in this process.
    /// </summary>
    public static HotReloadAgent Last { get; private set; }

    public static HotReloadAgent Create(int port, string[] hosts) => Last = new HotReloadAgent(port, hosts);

    /// <summary>
    /// The assemblies the agent needs beside its own.
    /// </summary>
    public static string[] GetDependencyAssemblies() => new string[0];
  }
}
