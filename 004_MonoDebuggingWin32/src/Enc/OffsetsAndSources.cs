/*
 * Pairs the new IL offset range of an active statement with its new source span.
 */
using Debugger.Common.Ranges;

namespace Mono.Debugging.Win32.Enc
{
  public struct OffsetsAndSources
  {
    public OffsetsPair Offsets { get; }
    public PositionSpan Span { get; }


    public OffsetsAndSources(OffsetsPair offsets, PositionSpan span)
    {
      Offsets = offsets;
      Span = span;
    }
  }
}
