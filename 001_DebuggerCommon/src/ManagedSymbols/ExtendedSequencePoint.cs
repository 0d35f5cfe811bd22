/*
 * Bundles a sequence point with the extended instructions belonging to it as an immutable value,
 * the unit that CompositeSequencePoint takes in; Create forwards to the constructor, and neither
 * argument may be null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Debugger.Common.ManagedSymbols
{
  public struct ExtendedSequencePoint
  {
    public IManagedSequencePoint SequencePoint { get; }
    public IReadOnlyList<ExtendedInstruction> Instructions { get; }


    public ExtendedSequencePoint([NotNull] IManagedSequencePoint sequencePoint,
      [NotNull] IReadOnlyList<ExtendedInstruction> instructions)
    {
      SequencePoint = sequencePoint;
      Instructions = instructions;
    }


    public static ExtendedSequencePoint Create([NotNull] IManagedSequencePoint sequencePoint,
      [NotNull] IReadOnlyList<ExtendedInstruction> instructions)
    {
      return new ExtendedSequencePoint(sequencePoint, instructions);
    }
  }
}
