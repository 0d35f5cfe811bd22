/*
 * Method-entry breakpoint binding: it fixes the IL offset at 0 and always marks itself internal,
 * and its distinct type keeps it unequal to line bindings at the same location.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.PlatformUtil;
using JetBrains.Util;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBindingMethodBreakpoint : CorBindingBreakpoint
  {
    public CorBindingMethodBreakpoint(Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ICorDebugModule module,
      [NotNull] ICorDebugFunctionBreakpoint breakpoint, MetadataToken methodToken, string id) : base(lifetime, logger,
      module, breakpoint, methodToken, 0, isInternalBreakEvent: true, id: id)
    {
    }
  }
}
