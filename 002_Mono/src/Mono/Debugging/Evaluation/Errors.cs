/*
 * Exception types and factory methods the evaluator and IL interpreter use to report failures. The
 * InterpreterErrors methods return exceptions rather than throwing them, so callers write throw
 * with the factory call. Failures meant for the user become EvaluatorException. An exception
 * raised by the evaluated code is wrapped in ExpectedInterpreterException. Unsupported or broken
 * internal states map to NotSupportedException, InvalidOperationException or
 * VerificationException.
 */
using System;
using JetBrains.Metadata.IL;

namespace Mono.Debugging.Evaluation
{
  /// <summary>
  /// An evaluation that failed in a way the user should see.
  /// </summary>
  public class EvaluatorException : Exception
  {
    public EvaluatorException(string message, Exception inner = null) : base(message, inner)
    {
    }
  }

  /// <summary>
  /// An exception the evaluated code itself raises (e.g. a division by zero); it is the evaluation's result.
  /// </summary>
  public class ExpectedInterpreterException : EvaluatorException
  {
    /// <summary>
    /// Reuses the wrapped exception's message and keeps that exception as InnerException, which the
    /// Exception property exposes.
    /// </summary>
    public ExpectedInterpreterException(Exception exception) : base(exception.Message, exception)
    {
    }

    public Exception Exception => InnerException;
  }

  public class NotSupportedYetException : NotSupportedException
  {
    public NotSupportedYetException(string message) : base(message)
    {
    }
  }

  public static class InterpreterErrors
  {
    public static Exception InternalError(string message) => new InvalidOperationException("Interpreter internal error: " + message);
    public static Exception NotImplemented(Instruction instruction) => new NotSupportedException($"Instruction is not supported by the interpreter: {instruction}");
    public static Exception NotImplemented(string message) => new NotSupportedException(message);
    public static Exception VerificationError(string message) => new System.Security.VerificationException(message);
    public static Exception ExpectedException(Exception exception) => new ExpectedInterpreterException(exception);
    public static Exception InvalidStateError(string message) => new EvaluatorException(message);
    /// <summary>
    /// Formats the address as upper-case hexadecimal; for example, 4096 gives "0x1000".
    /// </summary>
    public static Exception MemoryReadError(long address) => new EvaluatorException($"Cannot read the debuggee's memory at 0x{address:X}");
    public static Exception LocalVariableAccessError(int index) => new EvaluatorException($"Local variable {index} is not available here");
    public static Exception ArgumentAccessError(int index) => new EvaluatorException($"Argument {index} is not available here");
    public static Exception UnsupportedRuntimeError_SizeOf() => new NotSupportedException("The debuggee's runtime cannot tell the size of the type");
  }
}
