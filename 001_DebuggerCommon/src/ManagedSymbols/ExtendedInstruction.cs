/*
 * Pairs an IL instruction with a second instruction it is redirected to, as an immutable value;
 * Create is only shorthand for the constructor, and both arguments must be non-null.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.IL;

namespace Debugger.Common.ManagedSymbols
{
  public struct ExtendedInstruction
  {
    public Instruction Instruction { get; }
    public Instruction RedirectedInstruction { get; }


    public ExtendedInstruction([NotNull] Instruction instruction, [NotNull] Instruction redirectedInstruction)
    {
      Instruction = instruction;
      RedirectedInstruction = redirectedInstruction;
    }


    public static ExtendedInstruction Create([NotNull] Instruction instruction,
      [NotNull] Instruction redirectedInstruction)
    {
      return new ExtendedInstruction(instruction, redirectedInstruction);
    }
  }
}
