using System;
using System.Collections.Generic;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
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

    /// <summary>
    /// The runtime offers to move a thread's frame from an old version of its method to the current one: it moves to where its active
    /// statement went.
    /// </summary>
    public void OnFunctionRemapOpportunity(CorDebuggerSession session, CorFunctionRemapOpportunityEventArgs e)
    {
      var frame = e.Thread.GetActiveFrame()?.QI<ICorDebugILFrame2>();
      var mvid = session.AppDomainsManager.GetOrCreateModuleInfo(e.OldFunction.GetModule()).Mvid;
      if (frame != null && TryGetNewRemappingData(mvid, e.OldFunction.GetToken(), e.Thread.GetThreadId(), (int) e.OldILOffset, (int) e.OldFunction.GetVersionNumber(), out var data))
        HResultsEx.AssertSucceeded(frame.RemapFunction((uint) data.NewOffset), "frame.RemapFunction(newOffset)");
    }

    public bool TryGetNewPositionSpan(Guid mvid, uint token, uint threadId, int ilOffset, int version, out PositionSpan span)
    {
      span = default;
      return myMethods.TryGetValue(new ActiveMethodKey(mvid, (int) token, (int) threadId), out var manager) &&
             manager.TryGetNewPositionSpan(version, ilOffset, out span);
    }
  }
}
