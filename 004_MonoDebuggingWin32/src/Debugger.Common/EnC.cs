using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;

namespace Debugger.Common.EnC
{
  /// <summary>
  /// A method as one version of its body: the module, the token and the version.
  /// </summary>
  public readonly struct ActiveMethod
  {
    public ActiveMethod(Guid mvid, uint token, uint version)
    {
      Mvid = mvid;
      Token = token;
      Version = (int) version;
    }

    public Guid Mvid { get; }
    public uint Token { get; }
    public int Version { get; }
  }

  /// <summary>
  /// An IL instruction of a version of a method; the next offset ends the statement it starts.
  /// </summary>
  public readonly struct InstructionId
  {
    public InstructionId(ActiveMethod method, int ilOffset, int nextIlOffset = -1)
    {
      Method = method;
      IlOffset = ilOffset;
      NextIlOffset = nextIlOffset < 0 ? ilOffset + 1 : nextIlOffset;
    }

    public ActiveMethod Method { get; }
    public int IlOffset { get; }
    public int NextIlOffset { get; }
  }

  [Flags]
  public enum ActiveStatementFlags
  {
    LeafFrame = 1,
    PartiallyExecuted = 2,
    MethodUpToDate = 8,
    NonLeafFrame = 16,
    Stale = 32
  }

  /// <summary>
  /// A statement that a thread is in, as Edit and Continue needs it: the instruction, the source span and the
  /// threads.
  /// </summary>
  public class ActiveStatement
  {
    public ActiveStatement(InstructionId instructionId, string documentPath, PositionSpan span, ActiveStatementFlags flags, uint[] threadIds)
    {
      InstructionId = instructionId;
      DocumentPath = documentPath;
      Span = span;
      Flags = flags;
      ThreadIds = threadIds;
    }

    public InstructionId InstructionId { get; }
    public string DocumentPath { get; }
    public PositionSpan Span { get; }
    public ActiveStatementFlags Flags { get; }
    public uint[] ThreadIds { get; }
  }

  /// <summary>
  /// Where an active statement went in an edit: its old instruction and its new span.
  /// </summary>
  public class ActiveStatementDelta
  {
    public ActiveStatementDelta(InstructionId oldInstructionId, PositionSpan newSpan, ActiveStatementFlags flags)
    {
      OldInstructionId = oldInstructionId;
      NewSpan = newSpan;
      Flags = flags;
    }

    public InstructionId OldInstructionId { get; }
    public PositionSpan NewSpan { get; }
    public ActiveStatementFlags Flags { get; }
  }
}

namespace Debugger.Common.Utils
{
  public static class ActiveStatementFlagsUtil
  {
    public static bool IsMethodUpToDate(this ActiveStatementFlags flags) => (flags & ActiveStatementFlags.MethodUpToDate) != 0;
    public static bool IsLeafFrame(this ActiveStatementFlags flags) => (flags & ActiveStatementFlags.LeafFrame) != 0;
  }
}

namespace Debugger.Common.Ranges
{
  public static class ManagedSequencePointUtil
  {
    public static PositionSpan ToPositionSpan(IManagedSequencePoint sequencePoint) =>
      new PositionSpan(sequencePoint.StartLine, sequencePoint.StartColumn, sequencePoint.EndLine, sequencePoint.EndColumn);

    /// <summary>
    /// From the first line of the method's visible statements to the end of its last.
    /// </summary>
    public static PositionSpan? GetMethodRange(this IReadOnlyList<IManagedSequencePoint> sequencePoints)
    {
      var visible = sequencePoints.Where(point => !point.IsHidden).ToList();
      if (visible.Count == 0)
        return null;
      var first = visible.OrderBy(point => point.StartLine).ThenBy(point => point.StartColumn).First();
      var last = visible.OrderBy(point => point.EndLine).ThenBy(point => point.EndColumn).Last();
      return new PositionSpan(first.StartLine, first.StartColumn, last.EndLine, last.EndColumn);
    }

    /// <summary>
    /// The sequence point of the span; with exact false, the first one that covers the span's start.
    /// </summary>
    public static IManagedSequencePoint GetSequencePoint(this IManagedSymbolMethod method, PositionSpan span, bool exact) =>
      method.SequencePoints.FirstOrDefault(point => !point.IsHidden && point.StartLine == span.StartLine && point.StartColumn == span.StartColumn &&
                                                    (!exact || point.EndLine == span.EndLine && point.EndColumn == span.EndColumn))
      ?? (exact ? null : method.SequencePoints.FirstOrDefault(point => !point.IsHidden && point.StartLine <= span.StartLine && span.StartLine <= point.EndLine));

    /// <summary>
    /// The sequence point the IL offset is in: the last one that starts at or before it; with skipHidden, the last visible one.
    /// </summary>
    public static IManagedSequencePoint GetSequencePoint(this IManagedSymbolMethod method, uint offset, bool skipHidden = false) =>
      method.SequencePoints.Where(point => point.Offset <= offset && (!skipHidden || !point.IsHidden)).OrderBy(point => point.Offset).LastOrDefault();
  }
}
