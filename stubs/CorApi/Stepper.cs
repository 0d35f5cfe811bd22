// Stand-in for the runtime debugging interfaces' stepper (JetBrains.Debugger.CorApi.ComInterop.ICorDebugStepper): a step over a range of the
// active frame's IL runs at once, its loads, stores, binary arithmetic, comparisons and calls done for real on the frame's values; a call that returns hits the breakpoints
// set where it returns, with its result kept as the frame's return value at that call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.IL;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public class ICorDebugStepper : CorDebugObject
  {
    internal ICorDebugStepper(object native) : base(native)
    {
    }

    private ThreadState Thread => (ThreadState) Native;

    /// <summary>
    /// Steps over the IL of the active frame while its IP is in one of the ranges; the IP is then the first offset out of them.
    /// </summary>
    public int StepRange(bool stepIn, COR_DEBUG_STEP_RANGE[] ranges, uint count)
    {
      var frame = Thread.Frames.FirstOrDefault();
      // The runtime's stepper steps into the calls in the range when stepIn is true; this stub
      // returns E_NOTIMPL instead.
      if (frame == null || stepIn)
        return HResult.E_NOTIMPL;
      var instructions = ICorDebugFunction.Of(frame.Method).EnumerateILInstructions(0, uint.MaxValue).ToList();
      var stack = new Stack<object>();
      bool InRange(int offset) => ranges.Take((int) count).Any(range => offset >= range.startOffset && offset < range.endOffset);
      // The step is finished before StepRange returns, and no step-complete callback follows. The
      // runtime's stepper only arms the step, which ends with a StepComplete callback after the
      // process is continued.
      for (var index = instructions.FindIndex(instruction => instruction.Offset == frame.ILOffset); index >= 0 && index < instructions.Count && InRange(instructions[index].Offset); index++)
      {
        Run(frame, instructions[index], stack);
        frame.ILOffset = index + 1 < instructions.Count ? instructions[index + 1].Offset : frame.ILOffset;
      }
      return HResult.S_OK;
    }

    private void Run(FrameState frame, Instruction instruction, Stack<object> stack)
    {
      var code = instruction.Code.Value;
      switch (code)
      {
        case OpcodeValue.Nop:
          break;
        case >= OpcodeValue.Ldarg_0 and <= OpcodeValue.Ldarg_3 or OpcodeValue.Ldarg_S or OpcodeValue.Ldarg:
          var argument = instruction.GetVariableIndexOperand() - (frame.Method.IsStatic ? 0 : 1);
          stack.Push(argument < 0 ? frame.This : frame.Arguments[argument]);
          break;
        case >= OpcodeValue.Ldloc_0 and <= OpcodeValue.Ldloc_3 or OpcodeValue.Ldloc_S or OpcodeValue.Ldloc:
          stack.Push(frame.Locals[instruction.GetVariableIndexOperand()]);
          break;
        case >= OpcodeValue.Stloc_0 and <= OpcodeValue.Stloc_3 or OpcodeValue.Stloc_S or OpcodeValue.Stloc:
          frame.Locals[instruction.GetVariableIndexOperand()] = stack.Pop();
          break;
        case >= OpcodeValue.Ldc_I4_M1 and <= OpcodeValue.Ldc_I4:
          stack.Push(Convert.ToInt32(instruction.Operand));
          break;
        case OpcodeValue.Ldnull:
          stack.Push(null);
          break;
        case OpcodeValue.Ldstr:
          stack.Push(frame.Method.Module.ResolveString((int) ((MetadataToken) instruction.Operand).Value));
          break;
        case OpcodeValue.Dup:
          stack.Push(stack.Peek());
          break;
        case OpcodeValue.Pop:
          stack.Pop();
          break;
        case OpcodeValue.Call or OpcodeValue.Callvirt:
          var method = frame.Method.Module.ResolveMethod((int) ((MetadataToken) instruction.Operand).Value, frame.Method.DeclaringType.GetGenericArguments(),
            frame.Method.IsGenericMethod ? frame.Method.GetGenericArguments() : null);
          var arguments = Enumerable.Range(0, method.GetParameters().Length).Select(_ => stack.Pop()).Reverse().ToArray();
          var target = method.IsStatic ? null : stack.Pop();
          object result;
          try
          {
            result = method.Invoke(target, arguments);
          }
          catch (TargetInvocationException e)
          {
            throw new NotSupportedException($"The stand-in does not step over the exception {e.InnerException?.GetType().Name} thrown at {instruction}", e.InnerException);
          }
          var returnType = method is MethodInfo info ? info.ReturnType : typeof(void);
          if (returnType != typeof(void))
            stack.Push(result);
          frame.ReturnValues[(uint) instruction.Offset] = returnType == typeof(void) ? ICorDebugVoidValue.Instance.Slot : Slot.Of(result, returnType);
          // Breakpoints are hit only at the offsets of calls, after the call has returned. The
          // runtime stops at a breakpoint on any instruction the thread reaches, before that
          // instruction runs.
          Thread.Hit(frame.Method, (uint) instruction.Offset);
          break;
        case >= OpcodeValue.Add and <= OpcodeValue.Xor or >= OpcodeValue.Ceq and <= OpcodeValue.Clt_Un:
          var right = stack.Pop();
          stack.Push(Binary(code, stack.Pop(), right));
          break;
        default:
          throw new NotSupportedException($"The stand-in does not step over {instruction}");
      }
    }

    /// <summary>
    /// A binary arithmetic or comparison opcode on primitive values, widened as the evaluation stack does: to a float, a 64-bit or a 32-bit integer.
    /// </summary>
    private static object Binary(OpcodeValue code, object left, object right)
    {
      if (left is float or double || right is float or double)
      {
        double a = Convert.ToDouble(left), b = Convert.ToDouble(right);
        return code switch
        {
          OpcodeValue.Add => a + b, OpcodeValue.Sub => a - b, OpcodeValue.Mul => a * b, OpcodeValue.Div => a / b, OpcodeValue.Rem => a % b,
          OpcodeValue.Ceq => a == b ? 1 : 0, OpcodeValue.Cgt => a > b ? 1 : 0, OpcodeValue.Cgt_Un => a <= b ? 0 : 1,
          OpcodeValue.Clt => a < b ? 1 : 0, OpcodeValue.Clt_Un => a >= b ? 0 : 1,
          _ => throw new NotSupportedException($"The stand-in does not run {code} on floats")
        };
      }
      var wide = left is long or ulong || right is long or ulong;
      long x = left is ulong ux ? unchecked((long) ux) : Convert.ToInt64(left), y = right is ulong uy ? unchecked((long) uy) : Convert.ToInt64(right);
      ulong unsignedX = wide ? unchecked((ulong) x) : unchecked((uint) x), unsignedY = wide ? unchecked((ulong) y) : unchecked((uint) y);
      var result = code switch
      {
        OpcodeValue.Add => x + y, OpcodeValue.Sub => x - y, OpcodeValue.Mul => x * y, OpcodeValue.Div => x / y, OpcodeValue.Rem => x % y,
        OpcodeValue.Div_Un => unchecked((long) (unsignedX / unsignedY)), OpcodeValue.Rem_Un => unchecked((long) (unsignedX % unsignedY)),
        OpcodeValue.And => x & y, OpcodeValue.Or => x | y, OpcodeValue.Xor => x ^ y,
        OpcodeValue.Ceq => x == y ? 1 : 0, OpcodeValue.Cgt => x > y ? 1 : 0, OpcodeValue.Cgt_Un => unsignedX > unsignedY ? 1 : 0,
        OpcodeValue.Clt => x < y ? 1 : 0, OpcodeValue.Clt_Un => unsignedX < unsignedY ? 1 : 0,
        _ => throw new NotSupportedException($"The stand-in does not run {code}")
      };
      return wide && code < OpcodeValue.Ceq ? result : (object) unchecked((int) result);
    }
  }
}
