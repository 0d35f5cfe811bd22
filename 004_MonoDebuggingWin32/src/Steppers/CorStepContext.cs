using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;

namespace Mono.Debugging.Win32.Steppers
{
  /// <summary>
  /// A step about to start: the thread, its active frame, and the range of the statement it steps from.
  /// </summary>
  public class CorStepContext
  {
    public CorStepContext(ICorDebugThread thread, [CanBeNull] ICorDebugFrame frame, COR_DEBUG_STEP_RANGE? currentSequencePoint)
    {
      Thread = thread;
      Frame = frame;
      CurrentSequencePoint = currentSequencePoint;
    }

    public ICorDebugThread Thread { get; }
    [CanBeNull] public ICorDebugFrame Frame { get; }
    public COR_DEBUG_STEP_RANGE? CurrentSequencePoint { get; }

    /// <summary>
    /// The IL range of the statement at the frame's IP: from its sequence point to the next one, or on to the method's end; none without
    /// symbols.
    /// </summary>
    public static COR_DEBUG_STEP_RANGE? StatementRange(ICorDebugFrame frame, CorDebuggerSession session)
    {
      var points = frame.GetFunction().GetSymbolMethod(session)?.SequencePoints;
      HResultsEx.AssertSucceeded(frame.QIStrong<ICorDebugILFrame>().GetIP(out var ip, out _), "ICorDebugILFrame.GetIP");
      var start = points?.LastOrDefault(point => point.Offset <= ip);
      if (start == null)
        return null;
      var next = points.FirstOrDefault(point => point.Offset > ip);
      return new COR_DEBUG_STEP_RANGE {startOffset = (uint) start.Offset, endOffset = next == null ? uint.MaxValue : (uint) next.Offset};
    }
  }

  /// <summary>
  /// A breakpoint where a call of the stepped statement returns, to read its return value.
  /// </summary>
  public class ReturnValueBreakpoint
  {
    public ReturnValueBreakpoint(ICorDebugFunctionBreakpoint breakpoint, uint ilOffset, uint token, int callIndex)
    {
      Breakpoint = breakpoint;
      IlOffset = ilOffset;
      Token = token;
      CallIndex = callIndex;
    }

    public ICorDebugFunctionBreakpoint Breakpoint { get; }
    public uint IlOffset { get; }
    public uint Token { get; }
    public int CallIndex { get; }

    /// <summary>
    /// The called method as "Type.Method" and its bare name; the token's number when the metadata does not have it.
    /// </summary>
    public (string functionName, string shortName) GetFunctionAndShortName([CanBeNull] IMetadataAssemblyInternals metadata)
    {
      var method = Token == 0 ? null : metadata?.GetMethodFromToken(new MetadataToken(Token))?.Method;
      if (method == null)
        return ($"0x{Token:X8}", null);
      var typeName = method.DeclaringType.Name;
      return ($"{(typeName.Contains('`') ? typeName.Substring(0, typeName.IndexOf('`')) : typeName)}.{method.Name}", method.Name);
    }
  }
}
