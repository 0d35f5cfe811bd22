/*
 * Wraps a raw ICorDebugValue so it can be passed where an ICorValue is expected. The private
 * constructor leaves Create as the only way to build one.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32
{
  public class SimpleCorValue : ICorValue
  {
    private SimpleCorValue([NotNull] ICorDebugValue value)
    {
      Value = value;
    }

    public ICorDebugValue Value { get; }

    [NotNull]
    public static SimpleCorValue Create([NotNull] ICorDebugValue value)
    {
      return new SimpleCorValue(value);
    }
  }
}
