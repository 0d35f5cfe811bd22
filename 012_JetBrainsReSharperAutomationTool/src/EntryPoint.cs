/*
 * Prints one tab-separated line for each running process that ProcessInfoUtil can describe, then
 * exits with 0. Each line starts with the process id and name. Generic process info adds the
 * command line and the runtimes, with a desktop CLR shown by its version, and Windows process info
 * further adds platform, user and window title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Platform.DebuggerAgent.Model;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public static class EntryPoint
  {
    public static int Main()
    {
      var userDataHolder = ProcessInfoUtil.InitUserDataHolder();
      foreach (var process in Process.GetProcesses())
      {
        var info = ProcessInfoUtil.GetProcessInfo(process, userDataHolder, _ => new List<string>());
        // Processes for which no info comes back are skipped silently.
        if (info != null)
          Console.WriteLine(string.Join("\t", Describe(info)));
      }
      return 0;
    }

    private static IEnumerable<object> Describe(RdProcessInfoBase info)
    {
      yield return info.Pid;
      yield return info.ProcessName;
      if (info is not GenericProcessInfo generic)
        yield break;
      yield return generic.CommandLine;
      yield return string.Join(",", generic.Runtimes.Select(runtime => runtime is DesktopClrRuntime desktop ? "CLR " + desktop.Version : runtime.GetType().Name));
      if (info is not WindowsProcessInfo windows)
        yield break;
      yield return windows.Platform;
      yield return windows.User;
      yield return windows.Title;
    }
  }
}
