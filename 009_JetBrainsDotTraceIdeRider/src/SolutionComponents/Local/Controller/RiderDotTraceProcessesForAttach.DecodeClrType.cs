using System;
using JetBrains.Profiler;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  public partial class RiderDotTraceProcessesForAttach
  {
    /// <summary>
    /// Reads back the "Type/Version" parts that GetActiveProcessesList writes; an empty version
    /// gives null.
    /// </summary>
    private static void DecodeClrType(string[] typeAndVersion, out RuntimeType runtimeType, out Version runtimeVersion)
    {
      runtimeType = (RuntimeType) Enum.Parse(typeof(RuntimeType), typeAndVersion[0]);
      runtimeVersion = typeAndVersion.Length > 1 && Version.TryParse(typeAndVersion[1], out var parsed) ? parsed : null;
    }
  }
}
