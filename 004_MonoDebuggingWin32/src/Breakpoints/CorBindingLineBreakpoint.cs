/*
 * Line breakpoint binding that forwards every argument to the base class unchanged; its separate
 * runtime type keeps it from comparing equal to a method breakpoint with the same module, token
 * and offset.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.PlatformUtil;
using JetBrains.Util;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBindingLineBreakpoint : CorBindingBreakpoint
  {
    public CorBindingLineBreakpoint(Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ICorDebugModule module,
      [NotNull] ICorDebugFunctionBreakpoint breakpoint, MetadataToken methodToken, int offset,
      bool isInternalBreakEvent, string id) : base(lifetime, logger, module, breakpoint, methodToken, offset,
      isInternalBreakEvent, id)
    {
    }
  }
}
