// Stand-in for the IDE platform's IL model (JetBrains.Metadata.IL): opcodes, and method bodies decoded into instructions with their operands
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using JetBrains.Metadata.Reader.API;
using MethodSpecification = JetBrains.Metadata.Reader.API.MethodSpecification;

namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// The opcodes by their encoding: one byte, or 0xFE and a second byte.
  /// </summary>
  public enum OpcodeValue : ushort
  {
    Nop, Break, Ldarg_0, Ldarg_1, Ldarg_2, Ldarg_3, Ldloc_0, Ldloc_1, Ldloc_2, Ldloc_3, Stloc_0, Stloc_1, Stloc_2, Stloc_3, Ldarg_S, Ldarga_S,
    Starg_S, Ldloc_S, Ldloca_S, Stloc_S, Ldnull, Ldc_I4_M1, Ldc_I4_0, Ldc_I4_1, Ldc_I4_2, Ldc_I4_3, Ldc_I4_4, Ldc_I4_5, Ldc_I4_6, Ldc_I4_7,
    Ldc_I4_8, Ldc_I4_S, Ldc_I4, Ldc_I8, Ldc_R4, Ldc_R8, Dup = 0x25, Pop, Jmp, Call, Calli, Ret, Br_S, Brfalse_S, Brtrue_S, Beq_S, Bge_S, Bgt_S,
    Ble_S, Blt_S, Bne_Un_S, Bge_Un_S, Bgt_Un_S, Ble_Un_S, Blt_Un_S, Br, Brfalse, Brtrue, Beq, Bge, Bgt, Ble, Blt, Bne_Un, Bge_Un, Bgt_Un, Ble_Un,
    Blt_Un, Switch, Ldind_I1, Ldind_U1, Ldind_I2, Ldind_U2, Ldind_I4, Ldind_U4, Ldind_I8, Ldind_I, Ldind_R4, Ldind_R8, Ldind_Ref, Stind_Ref,
    Stind_I1, Stind_I2, Stind_I4, Stind_I8, Stind_R4, Stind_R8, Add, Sub, Mul, Div, Div_Un, Rem, Rem_Un, And, Or, Xor, Shl, Shr, Shr_Un, Neg, Not,
    Conv_I1, Conv_I2, Conv_I4, Conv_I8, Conv_R4, Conv_R8, Conv_U4, Conv_U8, Callvirt, Cpobj, Ldobj, Ldstr, Newobj, Castclass, Isinst, Conv_R_Un,
    Unbox = 0x79, Throw, Ldfld, Ldflda, Stfld, Ldsfld, Ldsflda, Stsfld, Stobj, Conv_Ovf_I1_Un, Conv_Ovf_I2_Un, Conv_Ovf_I4_Un, Conv_Ovf_I8_Un,
    Conv_Ovf_U1_Un, Conv_Ovf_U2_Un, Conv_Ovf_U4_Un, Conv_Ovf_U8_Un, Conv_Ovf_I_Un, Conv_Ovf_U_Un, Box, Newarr, Ldlen, Ldelema, Ldelem_I1,
    Ldelem_U1, Ldelem_I2, Ldelem_U2, Ldelem_I4, Ldelem_U4, Ldelem_I8, Ldelem_I, Ldelem_R4, Ldelem_R8, Ldelem_Ref, Stelem_I, Stelem_I1, Stelem_I2,
    Stelem_I4, Stelem_I8, Stelem_R4, Stelem_R8, Stelem_Ref, Ldelem, Stelem, Unbox_Any, Conv_Ovf_I1 = 0xB3, Conv_Ovf_U1, Conv_Ovf_I2, Conv_Ovf_U2,
    Conv_Ovf_I4, Conv_Ovf_U4, Conv_Ovf_I8, Conv_Ovf_U8, Refanyval = 0xC2, Ckfinite, Mkrefany = 0xC6, Ldtoken = 0xD0, Conv_U2, Conv_U1, Conv_I,
    Conv_Ovf_I, Conv_Ovf_U, Add_Ovf, Add_Ovf_Un, Mul_Ovf, Mul_Ovf_Un, Sub_Ovf, Sub_Ovf_Un, Endfinally, Leave, Leave_S, Stind_I, Conv_U,
    Prefixref = 0xFF, Arglist = 0xFE00, Ceq, Cgt, Cgt_Un, Clt, Clt_Un, Ldftn, Ldvirtftn, Ldarg = 0xFE09, Ldarga, Starg, Ldloc, Ldloca, Stloc,
    Localloc, Endfilter = 0xFE11, Unaligned, Volatile_, Tail, Initobj, Constrained, Cpblk, Initblk, No, Rethrow, Sizeof = 0xFE1C, Refanytype,
    Readonly
  }

  public readonly record struct Opcode(OpcodeValue Value)
  {
    public override string ToString() => Value.ToString().ToLowerInvariant().Replace('_', '.');
  }

  public static class Opcodes
  {
    public static readonly Opcode Ldtoken = new Opcode(OpcodeValue.Ldtoken);
    public static readonly Opcode Ldftn = new Opcode(OpcodeValue.Ldftn);
  }

  public static class OpcodeEx
  {
    /// <summary>
    /// The element type a conversion, indirect load or store, or array element access works on.
    /// </summary>
    public static ElementType ToConversionElementType(this OpcodeValue value)
    {
      var name = value.ToString().Replace("_Un", "");
      var suffix = name.Substring(name.LastIndexOf('_') + 1);
      return suffix == "R" ? ElementType.R8 : Enum.Parse<ElementType>(suffix);
    }

    /// <summary>
    /// The native-int form of an opcode (conv.i, conv.ovf.u.un, ...) as its 4 or 8 byte form on the target.
    /// </summary>
    public static Opcode ResolveNativeInt(this Opcode opcode, bool is64Bit)
    {
      var name = System.Text.RegularExpressions.Regex.Replace(opcode.Value.ToString(), "(?<=_[IU])(?=_Un$|$)", is64Bit ? "8" : "4");
      return Enum.TryParse<OpcodeValue>(name, out var value) ? new Opcode(value) : opcode;
    }
  }

  /// <summary>
  /// An instruction: its offset, opcode and operand (an index or constant, a branch target offset, a string,
  /// or the type, method instantiation or field specification its token names, resolved when first asked for).
  /// </summary>
  public class Instruction
  {
    private static readonly Dictionary<int, OperandType> ourOperandTypes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
      .Select(field => (OpCode) field.GetValue(null)).ToDictionary(opCode => (int) (ushort) opCode.Value, opCode => opCode.OperandType);

    private readonly object myOperand;

    public Instruction(int offset, ILOpCode opCode, object operand = null)
    {
      Offset = offset;
      OpCode = opCode;
      myOperand = operand;
    }

    public int Offset { get; }
    public ILOpCode OpCode { get; }
    public Opcode Code => new Opcode((OpcodeValue) OpCode);
    public object Operand => myOperand is Lazy<object> lazy ? lazy.Value : myOperand;

    public int GetVariableIndexOperand() => (int) Operand;
    public int GetInt32Operand() => (int) Operand;
    public long GetInt64Operand() => (long) Operand;
    public float GetSingleOperand() => (float) Operand;
    public double GetDoubleOperand() => (double) Operand;
    public string GetStringOperand() => (string) Operand;
    public IMetadataType GetMetadataTypeOperand() => (IMetadataType) Operand;
    public MethodInstantiation GetMethodInstantiationOperand() => (MethodInstantiation) Operand;
    public MethodSpecification GetMethodSpecificationOperand() => GetMethodInstantiationOperand().MethodSpecification;
    public FieldSpecification GetFieldSpecificationOperand() => (FieldSpecification) Operand;
    public int GetBranchTargetInstructionIndex(Instruction[] instructions) => Array.FindIndex(instructions, instruction => instruction.Offset == (int) Operand);

    public override string ToString() => $"IL_{Offset:X4}: {Code}";

    internal static Instruction[] Decode(BlobReader reader, Func<int, object> resolveToken)
    {
      var instructions = new List<Instruction>();
      while (reader.RemainingBytes > 0)
      {
        var offset = reader.Offset;
        int code = reader.ReadByte();
        if (code == 0xFE)
          code = 0xFE00 | reader.ReadByte();
        object operand;
        switch (ourOperandTypes.GetValueOrDefault(code, code == (int) OpcodeValue.No ? OperandType.ShortInlineI : OperandType.InlineNone))
        {
          case OperandType.InlineNone:
            operand = code >= (int) OpcodeValue.Ldarg_0 && code <= (int) OpcodeValue.Stloc_3 ? (code - (int) OpcodeValue.Ldarg_0) % 4
              : code >= (int) OpcodeValue.Ldc_I4_M1 && code <= (int) OpcodeValue.Ldc_I4_8 ? code - (int) OpcodeValue.Ldc_I4_0 : null;
            break;
          case OperandType.ShortInlineBrTarget:
            operand = reader.ReadSByte() + reader.Offset;
            break;
          case OperandType.InlineBrTarget:
            operand = reader.ReadInt32() + reader.Offset;
            break;
          case OperandType.ShortInlineI:
            operand = code == (int) OpcodeValue.Ldc_I4_S ? reader.ReadSByte() : (int) reader.ReadByte();
            break;
          case OperandType.ShortInlineVar:
            operand = (int) reader.ReadByte();
            break;
          case OperandType.InlineVar:
            operand = (int) reader.ReadUInt16();
            break;
          case OperandType.InlineI:
            operand = reader.ReadInt32();
            break;
          case OperandType.InlineI8:
            operand = reader.ReadInt64();
            break;
          case OperandType.ShortInlineR:
            operand = reader.ReadSingle();
            break;
          case OperandType.InlineR:
            operand = reader.ReadDouble();
            break;
          case OperandType.InlineSwitch:
            var targets = new int[reader.ReadInt32()];
            for (var i = 0; i < targets.Length; i++)
              targets[i] = reader.ReadInt32();
            var end = reader.Offset;
            operand = targets.Select(target => target + end).ToArray();
            break;
          default:
            var token = reader.ReadInt32();
            operand = new Lazy<object>(() => resolveToken(token));
            break;
        }
        instructions.Add(new Instruction(offset, (ILOpCode) code, operand));
      }
      return instructions.ToArray();
    }
  }
}
