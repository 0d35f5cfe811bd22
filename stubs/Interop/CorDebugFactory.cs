// Stand-in for the runtime debugging interfaces' CLR enumeration (JetBrains.Debugger.CorApi.ComInterop.CorDebugFactory)
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static unsafe class CorDebugFactory
  {
    public static IList<string> GetProcessLoadedRuntimeVersions(void* processHandle, uint processId)
    {
      var versions = new List<string>();
      foreach (ProcessModule module in Process.GetProcessById((int) processId).Modules)
        if (module.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase))
          versions.Add("v" + FileVersionInfo.GetVersionInfo(module.FileName).FileVersion);
      return versions;
    }
  }
}
