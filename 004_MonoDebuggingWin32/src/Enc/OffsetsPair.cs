/*
 * Range of IL offsets with Offset no greater than NextOffset, enforced by the constructor.
 * CompareTo lets a sorted list of pairs be binary searched by a single offset. It treats both ends
 * as inside, so for (10, 18) it returns 1 for 9, -1 for 19, and 0 for 10 through 18.
 */
using System;
using System.Diagnostics;

namespace Mono.Debugging.Win32.Enc
{
  [DebuggerDisplay("Offset: {Offset}, NextOffset: {NextOffset}")]
  public struct OffsetsPair : IComparable<int>
  {
    public int Offset { get; }
    public int NextOffset { get; }

    public int Range => NextOffset - Offset;


    public OffsetsPair(int offset, int nextOffset)
    {
      if (offset > nextOffset)
      {
        throw new ArgumentException($"{nameof(offset)}={offset} > {nameof(nextOffset)}={nextOffset}");
      }
      Offset = offset;
      NextOffset = nextOffset;
    }

    public int CompareTo(int other)
    {
      if (Offset > other)
      {
        return 1;
      }
      if (NextOffset < other)
      {
        return -1;
      }

      return 0;
    }
  }
}
