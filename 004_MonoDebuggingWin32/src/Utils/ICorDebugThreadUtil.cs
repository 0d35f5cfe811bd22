/*
 * Extension methods on ICorDebugThread used by the debugger session. They read the thread's debug
 * state, resolve the active IL frame with its symbol method (in a Try form and a throwing form),
 * and move a stopped thread onto the newest version of its function when that code has been
 * replaced. They also read the thread's name and whether it is the main thread from private fields
 * of its managed Thread object. Managed thread id 1 is treated as the main thread.
 */
using System;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.Threading;
using Threading;

namespace Mono.Debugging.Win32.Utils
{
  public static class ICorDebugThreadUtil
  {
    public static ILogger Log = Logger.GetLogger(typeof(ICorDebugThreadUtil));

    /// <summary>
    /// A failing HRESULT is turned into an assertion failure instead of a returned value.
    /// </summary>
    public static CorDebugThreadState GetDebugState([NotNull] this ICorDebugThread thread)
    {
      HResultsEx.AssertSucceeded(thread.GetDebugState(out var state), "thread.GetDebugState(&state)");
      return state;
    }

    /// <summary>
    /// Returns false when there is no active frame, the frame is not an IL frame, or no symbol
    /// method is found; the out values are then null, except that activeIlFrame stays set when only
    /// the symbol lookup fails.
    /// </summary>
    public static bool TryGetActiveFrameInformation([NotNull] this ICorDebugThread thread, [NotNull] CorDebuggerSession session, [CanBeNull] out ICorDebugILFrame activeIlFrame, [CanBeNull] out IManagedSymbolMethod met)
    {
      var corDebugFrame = thread.NotNull().TryGetActiveFrame();
      if (corDebugFrame == null)
      {
        activeIlFrame = null;
        met = null;
        return false;
      }

      activeIlFrame = corDebugFrame.QI<ICorDebugILFrame>();
      if (activeIlFrame == null)
      {
        met = null;
        return false;
      }

      met = CorSymbolUtil.GetSymbolMethod(corDebugFrame.GetFunction(), session);
      return met != null;
    }

    /// <summary>
    /// Throwing counterpart of TryGetActiveFrameInformation, with a NotSupportedException message
    /// for each failure case.
    /// </summary>
    public static (ICorDebugILFrame activeFrame, IManagedSymbolMethod met) GetActiveFrameInformation(this ICorDebugThread thread, CorDebuggerSession session)
    {
      var corDebugFrame = thread.NotNull().GetActiveFrame() ??
                          throw new NotSupportedException("There is no active frame on the stack");
      var activeIlFrame = corDebugFrame.QI<ICorDebugILFrame>();
      if (activeIlFrame == null)
      {
        throw new NotSupportedException("The active frame is not a managed function");
      }

      var met = CorSymbolUtil.GetSymbolMethod(corDebugFrame.GetFunction(), session);
      if (met == null)
      {
        throw new NotSupportedException("The active frame does not support moving of an instruction pointer");
      }

      return (activeIlFrame, met);
    }

    /// <summary>
    /// Must be called on the session's main thread. Returns false without touching the process when
    /// the frame cannot be resolved, the function already runs its current version, or no leaf
    /// remapping data exists. Otherwise it resumes only this thread and blocks until the
    /// remap-complete event for it arrives, which is when it returns true.
    /// </summary>
    public static bool UpdateTopFrameIfChanged(this ICorDebugThread thread, CorDebuggerSession session)
    {
      session.QueuedTasks.AssertMainThread();
      if (!thread.TryGetActiveFrameInformation(session, out var activeIlFrame, out var met))
      {
        return false;
      }

      var corDebugFunction = activeIlFrame.GetFunction();
      var corModule = corDebugFunction.GetModule();
      var mvid = session.AppDomainsManager.GetOrCreateModuleInfo(corModule).Mvid;
      var token = met.Token;

      // Only the IL offset is used; the mapping result in the tuple's second item is ignored.
      var offset = activeIlFrame.GetIPAndMappingResult().Item1;
      var versionNumber = corDebugFunction.GetVersionNumber();
      var currentVersionNumber = corDebugFunction.GetCurrentVersionNumber();

      // Equal versions mean the frame already executes the newest code, so there is nothing to
      // remap.
      if (currentVersionNumber == versionNumber)
      {
        return false;
      }

      var threadId = thread.GetThreadId();

      // Remapping data is looked up by module MVID, method token, thread, IL offset and the
      // frame's old version; only leaf data is accepted.
      if (!session.ActiveStatementsRemappingManager.TryGetNewRemappingData(mvid, token, threadId, (int) offset,
            (int) versionNumber, out var remappingData) || !remappingData.IsLeaf)
      {
        session.Logger.Error("Failed to get new remapping data for " +
                             $"{nameof(mvid)}: {mvid}, " +
                             $"{nameof(token)}: {token}, " +
                             $"{nameof(threadId)}: {threadId}, " +
                             $"{nameof(offset)}, {offset}, " +
                             $"{nameof(versionNumber)}: {versionNumber}");
        return false;
      }

      session.Logger.Verbose("Start Remap function");
      var ready = false;
      // The handler is registered before the process is resumed, so the event cannot arrive before
      // anyone listens. Events for another thread, another method or a function not yet at its
      // current version are logged and ignored, so the wait goes on.
      session.EventProcessor.OnFunctionRemapCompleteCalled.AdviseUntil(session.Lifetime, (CorFunctionRemapCompleteEventArgs e) =>
      {
        if (e.Thread.GetThreadId() != threadId)
        {
          session.Logger.Error(
            $"Received unexpected OnFunctionRemapComplete event. Expected threadId: {threadId}, actual: {e.Thread.GetThreadId()}");
          return false;
        }

        if (e.Function.GetToken() != token)
        {
          session.Logger.Error(
            $"Received unexpected OnFunctionRemapComplete event. Expected token: {token}, actual: {e.Function.GetToken()}");
          return false;
        }

        if (e.Function.GetVersionNumber() != e.Function.GetCurrentVersionNumber())
        {
          session.Logger.Error(
            $"Received unexpected OnFunctionRemapComplete event. VersionNumber = {e.Function.GetVersionNumber()}, CurrentVersionNumber = {e.Function.GetCurrentVersionNumber()}");
          return false;
        }
        session.Logger.Verbose("Remap function ended");
        // Setting Continue to false keeps the process stopped after the event, and ready ends the
        // pump loop below.
        e.Continue = false;
        ready = true;
        return true;
      });
      // Re-fetches the thread object by its id and overwrites the parameter with it.
      HResultsEx.AssertSucceeded(session.CorProcess.GetThread((int)threadId, out thread), "CorProcess.GetThread((uint) threadId, out var thread)");
      // Suspends every thread except this one, so that resuming the process lets only this thread
      // run into the remap.
      HResultsEx.AssertSucceeded(session.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_SUSPEND, thread), "CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_SUSPEND, thread)");
      // The remap only completes once the process runs, so the process is resumed here.
      HResultsEx.AssertSucceeded(session.CorProcess.Continue(0), "CorProcess.Continue(0)");
      session.ResetTimeStampHandlesAndThreads();
      var timeout = TimeSpan.FromMinutes(1);
      // Pumps queued debugger tasks for up to one minute; a timeout throws instead of returning
      // false.
      if (!session.QueuedTasks.PumpQueueUntil(() => ready, timeout, QueuedDebuggerTaskType.SuspendEvaluation)) throw new Exception($"Failed to wait OnFunctionRemapCompleteCalled for: {timeout}");
      return true;
    }
    /// <summary>
    /// Falls back to "Worker thread" for worker threads and otherwise to an empty string when no
    /// name can be read.
    /// </summary>
    public static string GetFriendlyThreadName(this ICorDebugThread thread, CorDebuggerSession session)
    {
      var threadName = "";
      if (thread.GetActualThreadName(session, ref threadName))
      {
        return threadName;
      }

      return thread.IsWorkerThread() ? "Worker thread" : threadName;
    }

    /// <summary>
    /// Returns true with threadName set from the Thread object's name field, or set to "Main
    /// Thread" when the managed id field is 1. Any exception is logged and yields false, leaving
    /// threadName unchanged.
    /// </summary>
    public static bool GetActualThreadName(this ICorDebugThread thread, CorDebuggerSession session, ref string threadName)
    {
      try
      {
        var result = (HResults)thread.GetObject(out var threadobject);
        // These two results mean no managed Thread object is available, so they are answered with
        // false instead of asserting.
        if (result == HResults.CORDBG_E_BAD_THREAD_STATE || result == HResults.E_FAIL)
        {
          return false;
        }

        HResultsEx.Assert(result, "thread.GetObject(out threadobject)");
        var referenceValue = threadobject.QI<ICorDebugReferenceValue>();
        if (referenceValue == null || referenceValue.IsNull())
        {
          return false;
        }

        var objectValue = referenceValue.Dereference().QI<ICorDebugObjectValue>();

        if (objectValue != null)
        {
          var metadataTypeInfo = MetadataUtil.GetTypeInfoForMetadataType(objectValue.GetExactType().GetMetadataType(session));
          if (metadataTypeInfo == null)
          {
            return false;
          }

          // Fields are visited in metadata order, and the first field that produces a result wins;
          // if the id field comes before the name field and equals 1, a named main thread still
          // gets "Main Thread".
          foreach (var fi in metadataTypeInfo.GetFields())
          {
            if (fi.IsPrivate && !fi.IsStatic)
            {
              // Both the m_-prefixed and underscore-prefixed field spellings are accepted.
              if (fi.Name == "m_Name" || fi.Name == "m_ManagedThreadId" || fi.Name == "_managedThreadId" ||
                  fi.Name == "_name")
              {
                HResultsEx.AssertSucceeded(objectValue.GetClass(out var @class),
                  "val.GetClass(out @class)");
                HResultsEx.AssertSucceeded(
                  objectValue.GetFieldValue(@class, fi.Token.Value, out var fieldValue),
                  "val.GetFieldValue(val.Class, ((uint)fi.MetadataToken),out fieldValue)");

                switch (fi.Name)
                {
                  case "_name":
                  case "m_Name":
                    var referenceFieldValue = fieldValue.QueryInterface<ICorDebugReferenceValue>();
                    // A null name reference falls through and the remaining fields are still
                    // checked.
                    if (!referenceFieldValue.IsNull())
                    {
                      var stringValue = referenceFieldValue.Dereference().QueryInterface<ICorDebugStringValue>();

                      threadName = LpwstrHelper.GetString(stringValue.GetString,
                        "Could not get the Thread Name string.", false);

                      return true;
                    }

                    break;
                  case "m_ManagedThreadId":
                  case "_managedThreadId":
                    var genericValue = fieldValue.QueryInterface<ICorDebugGenericValue>();
                    if ((int)genericValue.GetValue() == 1)
                    {
                      threadName = "Main Thread";
                      return true;
                    }

                    break;
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Exception in GetThreadName()");
      }

      return false;
    }

    /// <summary>
    /// Reads the first field named m_ManagedThreadId or _managedThreadId and compares it with 1. A
    /// missing object, type info or field gives false, and so does any exception, which is also
    /// logged.
    /// </summary>
    public static bool IsMainThread(this ICorDebugThread thread, CorDebuggerSession session)
    {
      try
      {
        var result = (HResults)thread.GetObject(out var threadobject);
        if (result == HResults.CORDBG_E_BAD_THREAD_STATE || result == HResults.E_FAIL)
        {
          return false;
        }

        HResultsEx.Assert(result, "thread.GetObject(out threadobject)");
        var referenceValue = threadobject.QI<ICorDebugReferenceValue>();
        if (referenceValue == null || referenceValue.IsNull())
        {
          return false;
        }

        var objectValue = referenceValue.Dereference().QI<ICorDebugObjectValue>();

        if (objectValue != null)
        {
          var metadataTypeInfo = MetadataUtil.GetTypeInfoForMetadataType(objectValue.GetExactType().GetMetadataType(session));
          var fi =
            metadataTypeInfo?.GetFields()
              .FirstOrDefault(x => x.Name == "m_ManagedThreadId" || x.Name == "_managedThreadId");
          if (fi == null)
          {
            return false;
          }

          HResultsEx.AssertSucceeded(objectValue.GetClass(out var @class),
            "val.GetClass(out @class)");
          HResultsEx.AssertSucceeded(
            objectValue.GetFieldValue(@class, fi.Token.Value, out var fieldValue),
            "val.GetFieldValue(val.Class, ((uint)fi.MetadataToken),out fieldValue)");

          var genericValue = fieldValue.QueryInterface<ICorDebugGenericValue>();
          return (int)genericValue.GetValue() == 1;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Exception in IsMainThread()");
      }

      return false;
    }
  }
}
