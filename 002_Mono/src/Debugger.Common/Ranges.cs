namespace Debugger.Common.Ranges
{
  /// <summary>
  /// A span of source text, by line and column, as the symbols give it.
  /// </summary>
  public readonly struct PositionSpan
  {
    public PositionSpan(int startLine, int startColumn, int endLine, int endColumn)
    {
      StartLine = startLine;
      StartColumn = startColumn;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public int StartLine { get; }
    public int StartColumn { get; }
    public int EndLine { get; }
    public int EndColumn { get; }

    public override string ToString() => $"({StartLine}, {StartColumn}) - ({EndLine}, {EndColumn})";
  }
}
