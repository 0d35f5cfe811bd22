using System;
using System.Collections.Generic;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32.Enc
{
  /// <summary>
  /// The active statements of the session's methods across Edit and Continue versions, per method and thread.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class ActiveStatementsRemappingManager
  {
    private readonly Dictionary<ActiveMethodKey, ActiveMethodRemappingManager> myMethods =
      new Dictionary<ActiveMethodKey, ActiveMethodRemappingManager>(ActiveMethodKey.EqualityComparer.Instance);

    /// <summary>
    /// Records where the active statements of the threads went in an edit of the method.
    /// </summary>
    public bool Update(ActiveStatementDelta delta, IManagedSymbolMethod newMethod, IEnumerable<uint> threadIds)
    {
      var result = true;
      foreach (var threadId in threadIds)
      {
        var key = new ActiveMethodKey(delta.OldInstructionId.Method.Mvid, (int) delta.OldInstructionId.Method.Token, (int) threadId);
        if (!myMethods.TryGetValue(key, out var manager))
          myMethods[key] = manager = new ActiveMethodRemappingManager();
        result &= manager.Update(delta, newMethod);
      }
      return result;
    }

    public bool TryGetNewRemappingData(Guid mvid, uint token, uint threadId, int ilOffset, int version, out RemappingData remappingData)
    {
      remappingData = default;
      return myMethods.TryGetValue(new ActiveMethodKey(mvid, (int) token, (int) threadId), out var manager) &&
             manager.TryGetNewRemappingData(version, ilOffset, out remappingData);
    }

    public bool TryGetNewPositionSpan(Guid mvid, uint token, uint threadId, int ilOffset, int version, out PositionSpan span)
    {
      span = default;
      return myMethods.TryGetValue(new ActiveMethodKey(mvid, (int) token, (int) threadId), out var manager) &&
             manager.TryGetNewPositionSpan(version, ilOffset, out span);
    }
  }
}
