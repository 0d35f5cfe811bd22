using Debugger.Common.Ranges;

namespace Mono.Debugging.Win32.Enc
{
  /// <summary>
  /// Where an IL offset of the statement an old version ran goes in the new version.
  /// </summary>
  public readonly struct RemappingData
  {
    public RemappingData(int newOffset, bool isLeaf)
    {
      NewOffset = newOffset;
      IsLeaf = isLeaf;
    }

    public int NewOffset { get; }
    public bool IsLeaf { get; }
  }

  /// <summary>
  /// An active statement of an old version of a method and the statement it became: an offset inside the old one maps
  /// to the same distance into the new one, within its length.
  /// </summary>
  public sealed class ActiveOffsetsMapper
  {
    private bool myIsLeaf;
    private OffsetsAndSources myNewOffsets;

    public ActiveOffsetsMapper(bool isLeaf, OffsetsPair baseLineOffsets, OffsetsAndSources newOffsets)
    {
      myIsLeaf = isLeaf;
      BaseLineOffsets = baseLineOffsets;
      myNewOffsets = newOffsets;
    }

    public OffsetsPair BaseLineOffsets { get; }
    public PositionSpan Span => myNewOffsets.Span;

    public RemappingData GetNewRemappingData(int oldOffset)
    {
      var delta = System.Math.Min(oldOffset - BaseLineOffsets.Offset, System.Math.Max(myNewOffsets.Offsets.Range - 1, 0));
      return new RemappingData(myNewOffsets.Offsets.Offset + delta, myIsLeaf);
    }

    public void SetIsNonLeaf() => myIsLeaf = false;

    public void Update(OffsetsAndSources newOffsets) => myNewOffsets = newOffsets;
  }
}
