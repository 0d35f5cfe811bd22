using JetBrains.Common.Util.Shell.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  /// <summary>
  /// Sees each profiler action before it runs.
  /// </summary>
  public interface IDotTraceActionInterceptor : IActionInterceptor
  {
  }
}
