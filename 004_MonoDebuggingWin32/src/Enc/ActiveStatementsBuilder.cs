/*
 * Builds the edit-and-continue active statement for one IL frame of one thread. It reads the
 * instruction pointer, finds its sequence point, and resolves the module's metadata and reader. It
 * then compares the frame's function version with the current one, derives the flags and picks the
 * source span. Up-to-date methods use the sequence point directly, while others use the session's
 * remapping data. Any missing piece yields null, and Build also turns exceptions into a logged
 * null. The mutable fields are filled in order by BuildInternal and read by the helpers, so those
 * helpers are only valid after the steps that set them.
 */
using System;
using Debugger.Common.EnC;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugILFrameEx;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugFrameEx;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugFunctionEx;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugModuleEx;

namespace Mono.Debugging.Win32.Enc
{
  public class ActiveStatementsBuilder
  {
    private readonly ILogger myLogger;
    private readonly CorDebuggerSession mySession;
    private readonly ICorDebugILFrame myFrame;
    /// <summary>
    /// Put into the statement's thread list and used as part of the remapping lookup key.
    /// </summary>
    private readonly uint myThreadId;
    /// <summary>
    /// True for the frame at the top of the stack; it chooses between leaf and non-leaf flags.
    /// </summary>
    private readonly bool myIsActiveFrame;

    private uint myIp;
    private IManagedSequencePoint mySequencePoint;
    private InstructionId myInstructionId;
    private bool myMethodUpToDate;
    private uint myVersionNumber;
    private uint myFunctionToken;
    private CorAppDomainsInfo.CorModuleInfo myModuleInfo;

    public ActiveStatementsBuilder(CorDebuggerSession session, ICorDebugILFrame frame, uint threadId, bool isActiveFrame)
    {
      myLogger = session.Logger;
      mySession = session;
      myFrame = frame;
      myThreadId = threadId;
      myIsActiveFrame = isActiveFrame;
    }

    /// <summary>
    /// Failures are logged and turned into null, so the caller can skip this frame.
    /// </summary>
    public ActiveStatement? Build()
    {
      try
      {
        return BuildInternal();
      }
      catch (Exception e)
      {
        myLogger.Error(e, "Failed to build Active Statement");
        return default;
      }
    }

    private ActiveStatement? BuildInternal()
    {
      // Item1 is the IL offset of the frame's current instruction; the mapping result is ignored.
      myIp = myFrame.GetIPAndMappingResult().Item1;
      mySequencePoint = Utils.FrameUtil.GetSequencePoint(myFrame, myIsActiveFrame, mySession, false, true, false);

      if (mySequencePoint == null)
      {
        return default;
      }

      var iCorDebugFunction = myFrame.GetFunction();
      var iCorDebugModule = iCorDebugFunction.GetModule();
      // Without metadata for the module, no Mvid is available for the ActiveMethod, so the frame
      // is skipped.
      var assemblyInternals = mySession.MetadataStorage.GetMetadataForModule(iCorDebugModule);
      if (assemblyInternals == null)
      {
        return default;
      }

      myModuleInfo = mySession.AppDomainsManager.GetOrCreateModuleInfo(iCorDebugModule);
      if (myModuleInfo.Reader == null)
      {
        return default;
      }

      // GetVersionNumber is the version of the function object obtained from the frame, and
      // GetCurrentVersionNumber is its latest version. When they differ, the frame still runs code
      // from before an edit.
      uint currentVersionNumber = iCorDebugFunction.GetCurrentVersionNumber();
      myVersionNumber = iCorDebugFunction.GetVersionNumber();
      var instructionActiveMethod = new ActiveMethod(((IMetadataAssembly)assemblyInternals).Mvid, myFrame.GetFunctionToken(), myVersionNumber);
      myMethodUpToDate = myVersionNumber == currentVersionNumber;
      myFunctionToken = iCorDebugFunction.GetToken();
      var readerMethod = myModuleInfo.Reader.GetMethod(myFunctionToken);
      if (readerMethod == null)
      {
        return default;
      }

      // The instruction id records the frame's function version, so later remapping lookups find
      // the mapper stored under that version.
      myInstructionId = new InstructionId(instructionActiveMethod, (int)myIp);
      // isStart is true only when the IP sits exactly at the start of its sequence point.
      ActiveStatementFlags flags = GetActiveStatementFlags(myIp == mySequencePoint.Offset);
      if (!TryGetPositionSpan(out var positionSpan))
      {
        return default;
      }

      var resolvedPath = DebugPathsUtils.ResolveUserPathOrConvertUrl(mySequencePoint.Document.Url);
      var sourceFile = resolvedPath.Path;
      return new ActiveStatement(myInstructionId, sourceFile, positionSpan, flags, new[] { myThreadId });
    }

    private ActiveStatementFlags GetActiveStatementFlags(bool isStart)
    {
      var flags = default(ActiveStatementFlags);

      // Example: a leaf frame at IP 14 inside a sequence point starting at 10, with matching
      // versions, gets MethodUpToDate, LeafFrame and Stale. Stale then makes
      // ActiveMethodRemappingManager collapse the new range to one byte.
      if (myMethodUpToDate)
      {
        flags |= ActiveStatementFlags.MethodUpToDate;
      }

      if (myIsActiveFrame)
      {
        flags |= ActiveStatementFlags.LeafFrame;
        if (!isStart)
        {
          flags |= ActiveStatementFlags.Stale;
        }
      }
      else
      {
        // Frames below the top have called out of this statement, so they are marked as partially
        // executed.
        flags |= ActiveStatementFlags.NonLeafFrame | ActiveStatementFlags.PartiallyExecuted;
      }

      return flags;
    }

    private bool TryGetPositionSpan(out PositionSpan span)
    {
      // For an up-to-date method, the sequence point already belongs to the current code, so its
      // span is used directly.
      if (myMethodUpToDate)
      {
        span = ManagedSequencePointUtil.ToPositionSpan(mySequencePoint);
        return true;
      }
      else
      {
        var mvid = myModuleInfo.Mvid;

        // For an older version, the span must come from remapping data recorded by an earlier
        // edit. It is looked up by module Mvid, function token, thread, IP and version.
        if (mySession.ActiveStatementsRemappingManager.TryGetNewPositionSpan(mvid, myFunctionToken, myThreadId, (int)myIp, (int)myVersionNumber, out span))
        {
          return true;
        }

        span = default;

        myLogger.Error($"Could not find position span for frame: "
                       + $"{nameof(myModuleInfo.Mvid)}: {mvid}, " +
                       $"{nameof(myFunctionToken)}: {myFunctionToken}, " +
                       $"{nameof(myThreadId)}: {myThreadId}, " +
                       $"{nameof(myIp)}: {myIp}, " +
                       $"{nameof(myVersionNumber)}: {myVersionNumber}");
        return false;
      }
    }
  }
}
