/*
 * Grows one sequence point out of several from the same document by widening its source span,
 * lowering its IL offset and collecting the instructions of every point merged in. The constructor
 * copies a first point, and each MergeSequencePoint call folds another one in. The instruction
 * list is re-sorted by IL offset after every addition, so Instructions stays ordered.
 */
using System;
using System.Collections.Generic;

namespace Debugger.Common.ManagedSymbols
{
  public class CompositeSequencePoint : ManagedSequencePoint
  {
    public override int StartLine => myStartLine;
    public override int EndLine => myEndLine;
    public override int StartColumn => myStartColumn;
    public override int EndColumn => myEndColumn;
    public override int Offset => myOffset;
    public override bool IsHidden => myIsHidden;
    public override IManagedSymbolDocument Document => myDocument;
    public IReadOnlyList<ExtendedInstruction> Instructions => myInstructions;


    private readonly List<ExtendedInstruction> myInstructions = new List<ExtendedInstruction>();

    private int myStartLine;
    private int myEndLine;
    private int myStartColumn;
    private int myEndColumn;
    private int myOffset;
    private bool myIsHidden;
    private IManagedSymbolDocument myDocument;


    public CompositeSequencePoint(ExtendedSequencePoint sequencePoint)
    {
      Copy(sequencePoint);
    }

    public void MergeSequencePoint(ExtendedSequencePoint sequencePoint)
    {
      // Hidden input is dropped before anything else, so it changes neither the span, the offset
      // nor the instructions.
      if (sequencePoint.SequencePoint.IsHidden) return;
      // The URL check runs even while this composite is still hidden, so a point from another
      // document always throws.
      if (!Document.Url.Match(sequencePoint.SequencePoint.Document.Url))
        throw new InvalidOperationException(
          $"Could not merge sequencePoint with URL {sequencePoint.SequencePoint.Document.Url} to sequencePoint with URL {Document.Url}");
      
      // While this point is hidden, the first visible merge replaces all its fields and clears
      // IsHidden. Instructions gathered so far are kept, because Copy appends to the list.
      if (IsHidden) Copy(sequencePoint);
      else
      {
        // The earlier start and the later end are taken, each with its own column. For example, spans
        // 3:10-3:20 and 5:2-5:8 give 3:10-5:8.
        var point = sequencePoint.SequencePoint;
        if (point.StartLine < myStartLine || point.StartLine == myStartLine && point.StartColumn < myStartColumn)
          (myStartLine, myStartColumn) = (point.StartLine, point.StartColumn);
        if (point.EndLine > myEndLine || point.EndLine == myEndLine && point.EndColumn > myEndColumn)
          (myEndLine, myEndColumn) = (point.EndLine, point.EndColumn);
        AddInstructions(sequencePoint.Instructions);
      }

      // The lowest IL offset wins: merging offset 0x08 into 0x10 gives 0x08. After a Copy, both
      // values are the incoming one.
      myOffset = Math.Min(sequencePoint.SequencePoint.Offset, Offset);
    }


    private void Copy(ExtendedSequencePoint sequencePoint)
    {
      myStartLine = sequencePoint.SequencePoint.StartLine;
      myEndLine = sequencePoint.SequencePoint.EndLine;
      myStartColumn = sequencePoint.SequencePoint.StartColumn;
      myEndColumn = sequencePoint.SequencePoint.EndColumn;
      myOffset = sequencePoint.SequencePoint.Offset;
      myIsHidden = sequencePoint.SequencePoint.IsHidden;
      myDocument = sequencePoint.SequencePoint.Document;

      AddInstructions(sequencePoint.Instructions);
    }


    private void AddInstructions(IEnumerable<ExtendedInstruction> instructions)
    {
      myInstructions.AddRange(instructions);
      myInstructions.Sort((first, second) => first.Instruction.Offset.CompareTo(second.Instruction.Offset));
    }
  }
}
