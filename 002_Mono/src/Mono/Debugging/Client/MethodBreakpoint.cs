/*
 * Breakpoint identified by a CLR type name and a method name, both fixed at construction and shown
 * by ToString.
 */
using JetBrains.Lifetimes;

namespace Mono.Debugging.Client
{
  public class MethodBreakpoint : Breakpoint
  {
    public string ClrTypeName { get; }
    public string MethodName { get; }

    public MethodBreakpoint(Lifetime lifetime, string clrTypeName, string methodName) : base(lifetime)
    {
      ClrTypeName = clrTypeName;
      MethodName = methodName;
    }

    public override string ToString() => "ClrTypeName: " + ClrTypeName + ", MethodName: " + MethodName;
  }
}
