/*
 * Maps old IL offsets of active statements within one method version to their new offsets and
 * spans. Mappers are stored sorted by baseline start offset, and each lookup binary searches for
 * the mapper whose baseline range contains the old offset, then reads or updates it. An offset
 * outside every baseline finds nothing, and the Try methods report false or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Ranges;
using JetBrains.Util;

namespace Mono.Debugging.Win32.Enc
{
  public sealed class ActiveOffsetsMappingManager
  {
    /// <summary>
    /// Keyed by BaseLineOffsets.Offset, so Values is ordered by baseline start, which the binary
    /// search needs.
    /// </summary>
    private readonly SortedList<int, ActiveOffsetsMapper> myValues = new SortedList<int, ActiveOffsetsMapper>();

    public bool TryGetNewRemappingData(int oldOffset, out RemappingData remappingData)
    {
      var activeFrameValue = TryGetActiveFrameValue(oldOffset);
      if (activeFrameValue == null)
      {
        remappingData = default;
        return false;
      }

      remappingData = activeFrameValue.GetNewRemappingData(oldOffset);
      return true;
    }

    public void TrySetIsNonLeaf(int oldOffset)
    {
      var activeFrameValue = TryGetActiveFrameValue(oldOffset);
      activeFrameValue?.SetIsNonLeaf();
    }

    public bool TryGetNewPositionSpan(int oldOffset, out PositionSpan span)
    {
      var activeFrameValue = TryGetActiveFrameValue(oldOffset);
      if (activeFrameValue == null)
      {
        span = default;
        return false;
      }

      span = activeFrameValue.Span;
      return true;
    }

    public void Add(ActiveOffsetsMapper newValue)
    {
      myValues[newValue.BaseLineOffsets.Offset] = newValue;
    }

    public void Update(int oldOffset, OffsetsAndSources newOffsets)
    {
      // Only the mapper whose baseline contains the old offset gets the new offsets.
      TryGetActiveFrameValue(oldOffset)?.Update(newOffsets);
    }

    private ActiveOffsetsMapper TryGetActiveFrameValue(int oldOffset)
    {
      // OffsetsPair.CompareTo returns 0 when Offset <= oldOffset <= NextOffset, both ends
      // inclusive. A negative index means no baseline contains the offset.
      var i = myValues.Values.BinarySearch(value => value.BaseLineOffsets.CompareTo(oldOffset));
      if (i < 0)
      {
        return null;
      }

      return myValues.Values[i];
    }
  }
}
