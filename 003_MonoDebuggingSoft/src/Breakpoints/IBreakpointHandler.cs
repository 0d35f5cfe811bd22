using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft.Breakpoints;

/// <summary>
/// Takes the breakpoint events it set; true when the event was its own.
/// </summary>
public interface IBreakpointHandler
{
  bool HandleBreakpoint(BreakpointEvent breakpointEvent);
}
