/*
 * Checks ClrArithmetic on IL arithmetic, comparison, branch and conversion opcodes applied to
 * boxed CLR values. The _Un forms read signed inputs as unsigned bit patterns, and the _Ovf forms
 * throw on overflow. Integer division by zero throws DivideByZeroException.
 */
using System;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Xunit;

namespace Tests.Debugging
{
  public class ArithmeticTests
  {
    private static readonly ClrArithmetic Arithmetic = ClrArithmetic.Instance;

    private static Opcode Op(OpcodeValue value) => new Opcode(value);

    [Fact]
    public void BinaryOpcodesComputeOnEachWidthAndTheUnsignedFormsReadTheBitsUnsigned()
    {
      Assert.Equal(7, Arithmetic.EvaluateBinary(Op(OpcodeValue.Add), 3, 4, true));
      Assert.Equal(-1L, Arithmetic.EvaluateBinary(Op(OpcodeValue.Sub), 3L, 4L, true));
      Assert.Equal(7.5, Arithmetic.EvaluateBinary(Op(OpcodeValue.Mul), 2.5, 3.0, true));
      Assert.Equal(1.5f, Arithmetic.EvaluateBinary(Op(OpcodeValue.Div), 3f, 2f, true));
      // Rem truncates toward zero, so -7 rem 5 is -2.
      Assert.Equal(-2, Arithmetic.EvaluateBinary(Op(OpcodeValue.Rem), -7, 5, true));
      // -7 read unsigned is 4294967289. That leaves remainder 4 when divided by 5, and the result
      // is a uint.
      Assert.Equal(4u, Arithmetic.EvaluateBinary(Op(OpcodeValue.Rem_Un), -7, 5, false));
      Assert.Equal((6 & 3, 6 | 3, 6 ^ 3, 6 << 2), (Arithmetic.EvaluateBinary(Op(OpcodeValue.And), 6, 3, true), Arithmetic.EvaluateBinary(Op(OpcodeValue.Or), 6, 3, true),
        Arithmetic.EvaluateBinary(Op(OpcodeValue.Xor), 6, 3, true), Arithmetic.EvaluateBinary(Op(OpcodeValue.Shl), 6, 2, true)));
      // Shr keeps the sign, so -2 >> 1 is -1. With Shr_Un and Div_Un, -1 is read as 0xFFFFFFFF, so
      // shifting right by 1 or dividing by 2 gives 0x7FFFFFFF.
      Assert.Equal(-1, Arithmetic.EvaluateBinary(Op(OpcodeValue.Shr), -2, 1, true));
      Assert.Equal(0x7FFFFFFFu, Arithmetic.EvaluateBinary(Op(OpcodeValue.Shr_Un), -1, 1, false));
      Assert.Equal(0x7FFFFFFFu, Arithmetic.EvaluateBinary(Op(OpcodeValue.Div_Un), -1, 2, false));
    }

    [Fact]
    public void UnaryComparisonAndBranchOpcodesFollowTheStackRules()
    {
      Assert.Equal(-5, Arithmetic.EvaluateUnary(Op(OpcodeValue.Neg), 5, true));
      Assert.Equal(~5L, Arithmetic.EvaluateUnary(Op(OpcodeValue.Not), 5L, true));
      // A byte is widened to int first, so ~1 gives -2.
      Assert.Equal(-2, Arithmetic.EvaluateUnary(Op(OpcodeValue.Not), (byte) 1, true));
      Assert.Equal(1, Arithmetic.Compare(Op(OpcodeValue.Ceq), 4, 4));
      Assert.Equal(0, Arithmetic.Compare(Op(OpcodeValue.Cgt), -1, 1));
      // Cgt gives 0 for -1 > 1. Cgt_Un reads -1 as 0xFFFFFFFF and gives 1.
      Assert.Equal(1, Arithmetic.Compare(Op(OpcodeValue.Cgt_Un), -1, 1));
      Assert.Equal(1, Arithmetic.Compare(Op(OpcodeValue.Clt), 1.5, 2.0));
      Assert.True(Arithmetic.ShouldBranch(Op(OpcodeValue.Bge), 3L, 3L));
      // -1 read unsigned is not below 1, so there is no branch.
      Assert.False(Arithmetic.ShouldBranch(Op(OpcodeValue.Blt_Un), -1, 1));
      // Bne_Un branches on unordered operands, and NaN is never equal to NaN.
      Assert.True(Arithmetic.ShouldBranch(Op(OpcodeValue.Bne_Un), double.NaN, double.NaN));
    }

    [Fact]
    public void ConversionsTruncateOrExtendToTheTargetTypeAndTheCheckedFormsThrowOnOverflow()
    {
      // 300 is 0x12C, and keeping its low byte 0x2C gives 44.
      Assert.Equal((sbyte) 44, Arithmetic.Conv(Op(OpcodeValue.Conv_I1), 300));
      Assert.Equal(ulong.MaxValue, Arithmetic.Conv(Op(OpcodeValue.Conv_U8), -1L));
      Assert.Equal(3.0, Arithmetic.Conv(Op(OpcodeValue.Conv_R8), 3));
      // Conv_R_Un reads -1 as 4294967295 before converting.
      Assert.Equal(4294967295.0, Arithmetic.Conv(Op(OpcodeValue.Conv_R_Un), -1));
      Assert.Equal('A', Arithmetic.Conv(65, ElementType.Char));
      // A float cannot hold uint.MaxValue exactly, so it rounds to 4294967296.
      Assert.Equal((4294967295L, 4294967295.0, 1.8446744073709552E19, 4294967296f), (Arithmetic.Conv(uint.MaxValue, ElementType.I8), Arithmetic.Conv(uint.MaxValue, ElementType.R8),
        Arithmetic.Conv(ulong.MaxValue, ElementType.R8), Arithmetic.Conv(uint.MaxValue, ElementType.R4)));
      Assert.Equal((byte) 200, Arithmetic.Conv(Op(OpcodeValue.Conv_Ovf_U1), 200));

      Assert.Throws<OverflowException>(() => Arithmetic.Conv(Op(OpcodeValue.Conv_Ovf_U1), 300));
      // -1 read unsigned is 4294967295, which is above int.MaxValue, so it overflows. Likewise 300
      // does not fit a byte, and 0 - 1 underflows in unsigned subtraction.
      Assert.Throws<OverflowException>(() => Arithmetic.Conv(Op(OpcodeValue.Conv_Ovf_I4_Un), -1));
      Assert.Throws<OverflowException>(() => Arithmetic.EvaluateBinary(Op(OpcodeValue.Add_Ovf), int.MaxValue, 1, true));
      Assert.Throws<OverflowException>(() => Arithmetic.EvaluateBinary(Op(OpcodeValue.Sub_Ovf_Un), 0, 1, false));
      Assert.Throws<OverflowException>(() => Arithmetic.EvaluateBinary(Op(OpcodeValue.Mul_Ovf), long.MaxValue, 2L, true));
      Assert.Throws<DivideByZeroException>(() => Arithmetic.EvaluateBinary(Op(OpcodeValue.Div), 1, 0, true));
    }
  }
}
