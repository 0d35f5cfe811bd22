/*
 * Tracks how active statements of an edited method move to new IL offsets and source spans, with
 * one ActiveOffsetsMappingManager per method version. Update takes an active statement delta plus
 * the method's symbols, finds the sequence point of the new span and derives new offsets. It then
 * either adds a mapper for the old instruction or updates an existing one. Lookups by version and
 * old IL offset go to that version's manager, and RemoveAtVersion drops versions once they are no
 * longer needed.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;
using Debugger.Common.ManagedSymbols;
using JetBrains.Util;
using JetBrains.Util.Logging;
using static Debugger.Common.Utils.ActiveStatementFlagsUtil;

#nullable enable
namespace Mono.Debugging.Win32.Enc
{
  internal sealed class ActiveMethodRemappingManager
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<ActiveMethodRemappingManager>();
    /// <summary>
    /// Keyed by the version of the old instruction's method, as passed to the lookups.
    /// </summary>
    private readonly Dictionary<int /*Version*/, ActiveOffsetsMappingManager> myMap;

    public ActiveMethodRemappingManager()
    {
      myMap = new Dictionary<int, ActiveOffsetsMappingManager>();
    }

    public bool TryGetNewRemappingData(int version, int ilOffset, out RemappingData remappingData)
    {
      if (myMap.TryGetValue(version, out var activeOffsetsMappingManager))
      {
        return activeOffsetsMappingManager.TryGetNewRemappingData(ilOffset, out remappingData);
      }

      remappingData = default;
      return false;
    }

    public void TrySetIsNonLeaf(int version, int ilOffset)
    {
      if (myMap.TryGetValue(version, out var activeOffsetsMappingManager))
      {
        activeOffsetsMappingManager.TrySetIsNonLeaf(ilOffset);
      }
    }

    public bool TryGetNewPositionSpan(int version, int offset, out PositionSpan span)
    {
      if (myMap.TryGetValue(version, out var activeOffsetsMappingManager))
      {
        return activeOffsetsMappingManager.TryGetNewPositionSpan(offset, out span);
      }

      span = default;
      return false;
    }

    public bool Update(ActiveStatementDelta delta, IManagedSymbolMethod method)
    {
      OffsetsPair CalcNewOffsets(IManagedSequencePoint point,
        IManagedSequencePoint nextPoint)
      {
        // Without Stale the new range spans the whole sequence point, e.g. point 10 and next point
        // 18 give (10, 18). With Stale it collapses to the last byte before the next point, (17,
        // 18).
        if ((delta.Flags & ActiveStatementFlags.Stale) == 0)
        {
          return new OffsetsPair(point.Offset, nextPoint.Offset);
        }

        return new OffsetsPair(nextPoint.Offset - 1, nextPoint.Offset);
      }

      var oldInstructionId = delta.OldInstructionId;
      var newSpan = delta.NewSpan;
      var sequencePoint = method.GetSequencePoint(newSpan, false);

      // Without a matching sequence point, nothing is recorded and the caller gets false.
      if (sequencePoint == null)
      {
        ourLogger.Error($"Didn't find the sequence point for span: {newSpan}.");
        return false;
      }

      // For the last sequence point, the next point is the point itself, so CalcNewOffsets yields
      // an empty range or one byte before it.
      var nextSequencePoint = GetNextSequencePoint(method, sequencePoint);
      var offsets = CalcNewOffsets(sequencePoint, nextSequencePoint);
      var newOffsets = new OffsetsAndSources(offsets, delta.NewSpan);
      // The per-version manager is created on first use; the static lambda captures nothing.
      var activeOffsetsMappingManager = myMap.GetOrCreateValue(
        oldInstructionId.Method.Version,
        static _ => new ActiveOffsetsMappingManager());


      // When the frame runs an older version, the new offsets replace those of the mapper whose
      // baseline contains the old IL offset. If no mapper contains it, nothing changes but true is
      // still returned.
      if (!delta.Flags.IsMethodUpToDate())
      {
        activeOffsetsMappingManager.Update(oldInstructionId.IlOffset, newOffsets);
        return true;
      }

      // The baseline runs from the old instruction's offset to its next IL offset. Add keys the
      // mapper by the baseline start, so a later delta with the same start replaces the earlier
      // one.
      var baseLineOffsets = new OffsetsPair(oldInstructionId.IlOffset, oldInstructionId.NextIlOffset);
      activeOffsetsMappingManager.Add(new ActiveOffsetsMapper(delta.Flags.IsLeafFrame(), baseLineOffsets, newOffsets));
      return true;
    }

    public void RemoveAtVersion(int version, bool removeSmaller)
    {
      // Keys are copied with ToArray before removing, because changing a Dictionary while
      // enumerating it throws.
      foreach (var key in myMap.Keys.Where(x => x == version || (removeSmaller && x < version)).ToArray())
      {
        myMap.Remove(key);
      }
    }

    private static IManagedSequencePoint GetNextSequencePoint(IManagedSymbolMethod method, IManagedSequencePoint newSequencePoint)
    {
      // Takes the first point, in the method's sequence point order, whose offset is greater than
      // the given point's.
      return method.SequencePoints.FirstOrDefault(x => x.Offset > newSequencePoint.Offset) ?? newSequencePoint;
    }
  }
}
