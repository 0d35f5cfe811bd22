using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
  public static class OpcodeUtil
  {
    private static readonly Dictionary<ushort, OpCode> ourEmitOpcodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
      .Select(field => (OpCode) field.GetValue(null)).ToDictionary(opCode => unchecked((ushort) opCode.Value));

    public static OpCode ToEmitOpcode(this Opcode opcode) =>
      ourEmitOpcodes.TryGetValue((ushort) opcode.Value, out var emitOpcode) ? emitOpcode : throw new ArgumentOutOfRangeException(nameof(opcode), opcode, null);

    /// <summary>
    /// The type an IL arithmetic operation leaves on the stack for an operand of this type: integers up to 32 bits as a 32 bit
    /// integer, wider integers and floats as themselves; signed or unsigned as the operation is.
    /// </summary>
    public static ElementType GetArithmeticOperationResultType(this ElementType elementType, bool signed)
    {
      switch (elementType)
      {
        case ElementType.R4:
        case ElementType.R8:
          return elementType;
        case ElementType.I8:
        case ElementType.U8:
          return signed ? ElementType.I8 : ElementType.U8;
        case ElementType.I:
        case ElementType.U:
          return signed ? ElementType.I : ElementType.U;
        default:
          return signed ? ElementType.I4 : ElementType.U4;
      }
    }
  }
}
