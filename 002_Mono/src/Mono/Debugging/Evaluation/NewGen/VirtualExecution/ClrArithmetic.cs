/*
 * Runs IL arithmetic, conversions, comparisons and branch tests on boxed primitive values by
 * emitting a small DynamicMethod for each combination, which unboxes the operands, executes one IL
 * opcode and returns the result. Each public method turns a metadata opcode into a Reflection.Emit
 * OpCode, then asks one of five holders for a delegate keyed by the operands' runtime types, that
 * opcode and, for arithmetic, the signed flag. Every holder keeps its own locked, name-keyed
 * cache, so a given combination is emitted once per holder and reused afterwards. Instance is a
 * shared object whose holders, and therefore caches, live as long as it does.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.IL;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
    public class ClrArithmetic : IClrArithmetic
    {
        /// <summary>
        /// Holder caches belong to a ClrArithmetic object, so callers going through Instance reuse
        /// each other's generated delegates.
        /// </summary>
        [NotNull] public static readonly ClrArithmetic Instance = new ClrArithmetic();

        [NotNull] private readonly ConvHolder myConvHolder = new ConvHolder();
        [NotNull] private readonly UnaryHolder myUnaryHolder = new UnaryHolder();
        [NotNull] private readonly BinaryHolder myBinaryHolder = new BinaryHolder();
        [NotNull] private readonly ComparisonHolder myComparisonHolder = new ComparisonHolder();
        /// <summary>
        /// Comparison and branch holders build names in the same format, but they hold separate
        /// caches, so an int-returning and a bool-returning delegate for the same key never
        /// overwrite each other.
        /// </summary>
        [NotNull] private readonly BranchHolder myBranchesHolder = new BranchHolder();

        /// <summary>
        /// The target element type is derived from the conv opcode itself, so the boxed result type
        /// follows the opcode rather than the input value.
        /// </summary>
        public object Conv(Opcode conv, object value)
        {
            var targetConvElementType = conv.Value.ToConversionElementType();
            return Conv(conv, value, targetConvElementType);
        }

        /// <summary>
        /// Used when only a target element type is known; the opcode is picked from that target and
        /// from whether the source is an unsigned kind. A null value throws when GetType is called.
        /// </summary>
        public object Conv(object value, ElementType toType)
        {
            // Worked case: a uint of 4000000000 converted to Double selects Conv_R_Un, which reads
            // the integer as unsigned, rather than Conv_R8.
            var convOpcode = GetConvOpcodeUnsafe(toType, value is byte or ushort or char or uint or ulong or UIntPtr);
            var targetClrType = MapElementTypeToType(toType);

            // The key includes the source runtime type, so converting an int and a long to the
            // same target produces two separate delegates.
            var convDelegate = myConvHolder.GetMethod((value.GetType(), targetClrType, convOpcode));
            return convDelegate(value);
        }

        private object Conv(Opcode conv, object value, ElementType targetConvElementType)
        {
            var convElementClrType = MapElementTypeToType(targetConvElementType);
            var convOpcode = conv.ToEmitOpcode();

            var convDelegate = myConvHolder.GetMethod((value.GetType(), convElementClrType, convOpcode));
            return convDelegate(value);
        }


        /// <summary>
        /// The signed flag is only used to choose the boxed result type; the emitted opcode is
        /// exactly the one passed in.
        /// </summary>
        public object EvaluateUnary(Opcode unaryOperation, object value, bool signed)
        {
            var emitOpcode = unaryOperation.ToEmitOpcode();

            var unaryDelegate = myUnaryHolder.GetMethod((value.GetType(), emitOpcode, signed));
            return unaryDelegate(value);
        }

        /// <summary>
        /// Each operand's own runtime type is used for unboxing, and BinaryHolder boxes the result
        /// as the wider of the two arithmetic types.
        /// </summary>
        public object EvaluateBinary(Opcode binaryOperation, object value1, object value2, bool signed)
        {
            var emitOpcode = binaryOperation.ToEmitOpcode();

            var binaryDelegate = myBinaryHolder.GetMethod((value1.GetType(), value2.GetType(), emitOpcode, signed));
            return binaryDelegate(value1, value2);
        }

        /// <summary>
        /// Returns whatever int the emitted opcode leaves on the stack, for example 1 or 0 after
        /// ceq.
        /// </summary>
        public int Compare(Opcode opcode, object value1, object value2)
        {
            var emitOpcode = opcode.ToEmitOpcode();

            var compareDelegate = myComparisonHolder.GetMethod((emitOpcode, value1.GetType(), value2.GetType()));
            return compareDelegate(value1, value2);
        }

        /// <summary>
        /// Returns true when the emitted branch opcode would jump for these operands, and false
        /// when it would fall through.
        /// </summary>
        public bool ShouldBranch(Opcode branchInstruction, object value1, object value2)
        {
            var emitOpcode = branchInstruction.ToEmitOpcode();

            var compareDelegate = myBranchesHolder.GetMethod((emitOpcode, value1.GetType(), value2.GetType()));
            return compareDelegate(value1, value2);
        }

        /// <summary>
        /// The size is returned through the out parameter so BinaryHolder can compare operand
        /// widths; the unary path discards it.
        /// </summary>
        private static Type GetArithmeticOperationType([NotNull] Type argType, bool signed, out int size)
        {
            var elementType = argType.ToElementType();
            var result = elementType.GetArithmeticOperationResultType(signed);
            size = result.Size();
            return MapElementTypeToType(result);
        }

        /// <summary>
        /// Covers the primitive element types only; any other element type throws
        /// InvalidOperationException.
        /// </summary>
        [NotNull]
        private static Type MapElementTypeToType(ElementType elementType)
        {
            switch (elementType)
            {
                case ElementType.Boolean:
                    return typeof(bool);
                case ElementType.Char:
                    return typeof(char);
                case ElementType.SByte:
                    return typeof(sbyte);
                case ElementType.Byte:
                    return typeof(byte);
                case ElementType.Int16:
                    return typeof(short);
                case ElementType.UInt16:
                    return typeof(ushort);
                case ElementType.Int32:
                    return typeof(int);
                case ElementType.UInt32:
                    return typeof(uint);
                case ElementType.Int64:
                    return typeof(long);
                case ElementType.UInt64:
                    return typeof(ulong);
                case ElementType.Single:
                    return typeof(float);
                case ElementType.Double:
                    return typeof(double);
                case ElementType.IntPtr:
                    return typeof(IntPtr);
                case ElementType.UIntPtr:
                    return typeof(UIntPtr);
                default:
                    throw new InvalidOperationException("Unsupported element type");
            }
        }

        /// <summary>
        /// The fromUnsigned flag changes the choice only for Int64, Single, Double and IntPtr
        /// targets; any other element type throws ArgumentOutOfRangeException.
        /// </summary>
        [NotNull]
        private static OpCode GetConvOpcodeUnsafe(ElementType toType, bool fromUnsigned)
        {
            switch (toType)
            {
                case ElementType.Boolean:
                    return OpCodes.Conv_I4;
                //no need to have different conversion instructions, since we have runtime type info
                case ElementType.Char:
                    return OpCodes.Conv_I4;
                case ElementType.SByte:
                    return OpCodes.Conv_I1;
                case ElementType.Byte:
                    return OpCodes.Conv_U1;
                case ElementType.Int16:
                    return OpCodes.Conv_I2;
                case ElementType.UInt16:
                    return OpCodes.Conv_U2;
                case ElementType.Int32:
                    return OpCodes.Conv_I4;
                case ElementType.UInt32:
                    return OpCodes.Conv_U4;
                case ElementType.Int64:
                    return fromUnsigned ? OpCodes.Conv_U8 : OpCodes.Conv_I8;
                case ElementType.UInt64:
                    return OpCodes.Conv_U8;
                case ElementType.Single:
                    return fromUnsigned ? OpCodes.Conv_R_Un : OpCodes.Conv_R4;
                case ElementType.Double:
                    return fromUnsigned ? OpCodes.Conv_R_Un : OpCodes.Conv_R8;
                case ElementType.IntPtr:
                    return fromUnsigned ? OpCodes.Conv_U : OpCodes.Conv_I;
                case ElementType.UIntPtr:
                    return OpCodes.Conv_U;
                default:
                    throw new ArgumentOutOfRangeException(nameof(toType), toType, null);
            }
        }

        /// <summary>
        /// Delegates are cached by the string from GetName, not by the input tuple, so two inputs
        /// that produce the same name share one delegate.
        /// </summary>
        private abstract class DelegateHolder<TDelegate, TInput> where TDelegate : Delegate
        {
            [NotNull] private readonly Dictionary<string, TDelegate> myCache = new Dictionary<string, TDelegate>();

            protected abstract DynamicMethod BuildMethod(TInput input, string methodName);
            protected abstract string GetName(TInput input);

            public TDelegate GetMethod(TInput input)
            {
                // The name is computed outside the lock; for the unary and binary holders this
                // already resolves the result type and can throw for unsupported types.
                var methodName = GetName(input);

                lock (myCache)
                {
                    // The lookup and the build run under one lock, so concurrent callers never
                    // emit two methods for the same name.
                    if (myCache.TryGetValue(methodName, out var @delegate))
                        return @delegate;

                    var method = BuildMethod(input, methodName);
                    // The delegate type must match the return and parameter types that BuildMethod
                    // declared, or CreateDelegate fails.
                    return myCache[methodName] = (TDelegate)method.CreateDelegate(typeof(TDelegate));
                }
            }
        }

        /// <summary>
        /// Unboxes the source, applies the conversion opcode and boxes the target type. Example:
        /// (int, byte, conv.u1) applied to 300 truncates to 44 and boxes a byte.
        /// </summary>
        private class ConvHolder : DelegateHolder<ConvDelegate, (Type from, Type to, OpCode opCode)>
        {
            protected override DynamicMethod BuildMethod((Type from, Type to, OpCode opCode) input, string methodName)
            {
                var (fromArgType, toArgType, opCode) = input;
                var dynamicMethod = new DynamicMethod(methodName, typeof(object),
                    new[] {typeof(object)}, true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // Unbox_Any needs the exact boxed type; this holds because the key is built from
                // value.GetType().
                il.Emit(OpCodes.Unbox_Any, fromArgType);
                il.Emit(opCode);

                il.Emit(OpCodes.Box, toArgType);

                il.Emit(OpCodes.Ret);

                return dynamicMethod;
            }

            protected override string GetName((Type from, Type to, OpCode opCode) input)
            {
                var (fromArgType, toArgType, opCode) = input;
                // OpCode.ToString gives the opcode name, so int to byte yields
                // "Int322Byte_conv.u1".
                return $"{fromArgType.Name}2{toArgType.Name}_{opCode}";
            }
        }

        /// <summary>
        /// The result is boxed as the arithmetic operation type for the argument and signed flag,
        /// not as the argument type.
        /// </summary>
        private class UnaryHolder : DelegateHolder<UnaryDelegate, (Type argType, OpCode opCode, bool signed)>
        {
            protected override DynamicMethod BuildMethod((Type argType, OpCode opCode, bool signed) input, string methodName)
            {
                var (argType, opCode, signed) = input;
                var type = GetArithmeticOperationType(argType, signed, out _);

                var dynamicMethod = new DynamicMethod(methodName, typeof(object),
                    new[] {typeof(object)}, true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Unbox_Any, argType);
                il.Emit(opCode);

                il.Emit(OpCodes.Box, type);

                il.Emit(OpCodes.Ret);

                return dynamicMethod;
            }

            protected override string GetName((Type argType, OpCode opCode, bool signed) input)
            {
                var (argType, opCode, signed) = input;
                var type = GetArithmeticOperationType(argType, signed, out _);

                // The signed flag enters the name only through the derived result type, so both
                // flag values share one delegate whenever they map to the same type.
                return $"{opCode}_{argType}_{type}";
            }
        }

        private class BinaryHolder : DelegateHolder<BinaryDelegate, (Type type1, Type type2, OpCode opCode, bool signed)>
        {
            protected override DynamicMethod BuildMethod((Type type1, Type type2, OpCode opCode, bool signed) input, string methodName)
            {
                var (type1, type2, opCode, signed) = input;
                // The result type is computed once here and also again in GetName, so the name and
                // the emitted box type always agree.
                var resultType = GetResultType(type1, type2, signed);

                var dynamicMethod = new DynamicMethod(methodName, typeof(object),
                    new[] {typeof(object), typeof(object)}, true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Unbox_Any, type1);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Unbox_Any, type2);
                il.Emit(opCode);

                // Boxing uses the wider operand's type, whatever type the opcode actually leaves
                // on the stack.
                il.Emit(OpCodes.Box, resultType);

                il.Emit(OpCodes.Ret);

                return dynamicMethod;
            }

            protected override string GetName((Type type1, Type type2, OpCode opCode, bool signed) input)
            {
                var (type1, type2, opCode, signed) = input;
                var resultType = GetResultType(type1, type2, signed);
                return $"{opCode}_{type1}_{type2}_{resultType}";
            }

            [NotNull]
            private Type GetResultType([NotNull] Type type1, [NotNull] Type type2, bool signed)
            {
                var type1Clr = GetArithmeticOperationType(type1, signed, out var sizeType1);
                var type2Clr = GetArithmeticOperationType(type2, signed, out var sizeType2);
                // When the sizes are equal, the second operand's type wins; for example two 4-byte
                // operands give type2Clr.
                return sizeType1 > sizeType2 ? type1Clr : type2Clr;
            }
        }

        /// <summary>
        /// The int the comparison opcode pushes is returned directly, with no boxing.
        /// </summary>
        private class ComparisonHolder : DelegateHolder<ComparisonDelegate, (OpCode opCode, Type type1, Type type2)>
        {
            protected override DynamicMethod BuildMethod((OpCode opCode, Type type1, Type type2) input, string methodName)
            {
                var (opCode, type1, type2) = input;

                var dynamicMethod = new DynamicMethod(methodName, typeof(int),
                    new[] {typeof(object), typeof(object)}, true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Unbox_Any, type1);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Unbox_Any, type2);
                il.Emit(opCode);

                il.Emit(OpCodes.Ret);

                return dynamicMethod;
            }

            protected override string GetName((OpCode opCode, Type type1, Type type2) input)
            {
                var (opCode, type1, type2) = input;
                return $"{opCode}_{type1}_{type2}";
            }
        }

        /// <summary>
        /// Emits the branch opcode toward a label: the fall-through path returns false and the
        /// label path returns true.
        /// </summary>
        private class BranchHolder : DelegateHolder<BranchDelegate, (OpCode opCode, Type type1, Type type2)>
        {
            protected override DynamicMethod BuildMethod((OpCode opCode, Type type1, Type type2) input, string methodName)
            {
                var (opCode, type1, type2) = input;

                var dynamicMethod = new DynamicMethod(methodName, typeof(bool),
                    new[] {typeof(object), typeof(object)}, true);
                var il = dynamicMethod.GetILGenerator();

                var branchShouldBeEmittedLabel = il.DefineLabel();

                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Unbox_Any, type1);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Unbox_Any, type2);
                // The opcode must be a branch that takes a label operand, because it is emitted
                // with the label as its target.
                il.Emit(opCode, branchShouldBeEmittedLabel);

                // Reached only when the branch is not taken.
                il.Emit(OpCodes.Ldc_I4_0);
                il.Emit(OpCodes.Ret);

                il.MarkLabel(branchShouldBeEmittedLabel);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Ret);

                return dynamicMethod;
            }

            protected override string GetName((OpCode opCode, Type type1, Type type2) input)
            {
                var (opCode, type1, type2) = input;
                return $"{opCode}_{type1}_{type2}";
            }
        }

        /// <summary>
        /// Each delegate signature mirrors the parameter and return types that its holder passes to
        /// the DynamicMethod constructor.
        /// </summary>
        private delegate object BinaryDelegate(object value1, object value2);

        private delegate bool BranchDelegate(object value1, object value2);

        private delegate int ComparisonDelegate(object value1, object value2);

        private delegate object ConvDelegate(object value);

        private delegate object UnaryDelegate(object value);
    }
}
