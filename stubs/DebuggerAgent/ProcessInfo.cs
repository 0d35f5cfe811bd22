// Stand-in for the IDE's debugger agent process model (JetBrains.Platform.DebuggerAgent.Model)
using System.Collections.Generic;

namespace JetBrains.Platform.DebuggerAgent.Model
{
  public enum PlatformKind
  {
    Unknown,
    X86,
    X64
  }

  public abstract class ProcessRuntimeInformation
  {
  }

  public class GenericCoreClrRuntime : ProcessRuntimeInformation
  {
  }

  public class UwpCoreClrRuntime : ProcessRuntimeInformation
  {
  }

  public class DesktopClrRuntime : ProcessRuntimeInformation
  {
    public DesktopClrRuntime(string version)
    {
      Version = version;
    }

    public string Version { get; }
  }

  public abstract class RdProcessInfoBase
  {
    protected RdProcessInfoBase(int pid, string processName)
    {
      Pid = pid;
      ProcessName = processName;
    }

    public int Pid { get; }
    public string ProcessName { get; }
  }

  public class InaccessibleProcessInfo : RdProcessInfoBase
  {
    public InaccessibleProcessInfo(int pid, string processName) : base(pid, processName)
    {
    }
  }

  public class GenericProcessInfo : RdProcessInfoBase
  {
    public GenericProcessInfo(string commandLine, List<ProcessRuntimeInformation> runtimes, int pid, string processName) : base(pid, processName)
    {
      CommandLine = commandLine;
      Runtimes = runtimes;
    }

    public string CommandLine { get; }
    public List<ProcessRuntimeInformation> Runtimes { get; }
  }

  public class WindowsProcessInfo : GenericProcessInfo
  {
    public WindowsProcessInfo(string title, string user, PlatformKind platform, string commandLine, List<ProcessRuntimeInformation> runtimes, int pid, string processName)
      : base(commandLine, runtimes, pid, processName)
    {
      Title = title;
      User = user;
      Platform = platform;
    }

    public string Title { get; }
    public string User { get; }
    public PlatformKind Platform { get; }
  }
}
