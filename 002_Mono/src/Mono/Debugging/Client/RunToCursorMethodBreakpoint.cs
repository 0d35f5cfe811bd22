/*
 * Method breakpoint variant that only changes ToString, prefixing the base description with a
 * run-to-cursor label.
 */
using JetBrains.Lifetimes;

namespace Mono.Debugging.Client
{
  public class RunToCursorMethodBreakpoint : MethodBreakpoint
  {
    public RunToCursorMethodBreakpoint(Lifetime lifetime, string clrTypeName, string methodName) : base(lifetime, clrTypeName, methodName)
    {
    }

    public override string ToString() => "Run to cursor method breakpoint: " + base.ToString();
  }
}
