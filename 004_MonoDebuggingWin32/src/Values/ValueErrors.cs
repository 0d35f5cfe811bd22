using System;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32.Values;

/// <summary>
/// The failures of reading a frame's variables, as the evaluator reports them.
/// </summary>
public static class ValueErrors
{
    public static Exception ArgumentReadError(string message) => new EvaluatorException("Cannot read the argument: " + message);

    public static Exception LocalVariableReadError(string message) => new EvaluatorException("Cannot read the local variable: " + message);
}
