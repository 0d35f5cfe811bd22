using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Debug.Pdb.PdbDefinition;

namespace Mono.Debugging.Win32.Utils
{
  public static class AsyncUtils
  {
    /// <summary>
    /// The IL offset in MoveNext where the state machine waits: the state numbers the awaits in order, so the state's await yields
    /// there. A state machine that is not waiting (not started, running or done) gives 0, the start of MoveNext.
    /// </summary>
    public static int GetAwaitILOffset(int state, [NotNull] AsyncMethodSteppingInformationData steppingInformation, [NotNull] ICorDebugCode code)
    {
      if (state < 0 || state >= steppingInformation.YieldOffsets.Length)
        return 0;
      var offset = steppingInformation.YieldOffsets[state];
      return code.GetSize(out var size) >= 0 && offset < size ? offset : 0;
    }
  }
}
