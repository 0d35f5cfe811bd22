using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Soft;

/// <summary>
/// Evaluation in a frame of the debuggee with the options given; calls into the debuggee wait at most the timeout.
/// </summary>
public class SoftEvaluationContext
{
  public SoftEvaluationContext(IStackFrame frame, IEvaluationOptions options, int timeout = -1)
  {
    Frame = frame;
    Options = options;
    Timeout = timeout < 0 ? options.EvaluationTimeout : timeout;
  }

  public IStackFrame Frame { get; }
  public IEvaluationOptions Options { get; }
  public int Timeout { get; }

  public SoftEvaluationContext WithTimeout(int timeout) => new SoftEvaluationContext(Frame, Options, timeout);
}
