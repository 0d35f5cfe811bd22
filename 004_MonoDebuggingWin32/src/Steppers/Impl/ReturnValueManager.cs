/*
 * Captures the values returned by calls the debuggee makes during a step over or step out, and
 * shows them as extra locals for frames of the stepping thread. Before a step, it walks the IL of
 * the step range, or of the caller from its current IP, and plants a CorDebug breakpoint at each
 * native offset where a call's return value is live. When such a breakpoint fires on the stepping
 * thread, the value is read through ICorDebugILFrame3. It is then pinned by a strong handle or
 * kept as a lazy copy, and stored with a task that resolves a source-level name from the call
 * site's expression text. Breakpoints and values accumulate until ClearReturnValueInfo
 * deactivates, disposes and resets them, and a single-entry cache keeps the last range's call
 * sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.IL;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using MetadataLite.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Steppers.Impl
{
  [DebuggerSessionComponent(typeof (CorDebuggerType))]
  public class ReturnValueManager : IStepListener<ICorDebugThread, CorStepContext>, IEarlyBreakpointHandler, IAdditionalValuesProvider
  {
    /// <summary>
    /// Timeout in milliseconds (10 s) for waiting on the name task in
    /// ReturnValueAsyncHolder.TryGetFunctionName.
    /// </summary>
    private const int HostRequestTimeOut = 10*1000;

    /// <summary>
    /// The stepping hooks, breakpoint handling and extra locals all check this first, so turning
    /// the option off makes them inert without clearing any collected state.
    /// </summary>
    public bool IsEnabled => mySession?.Options?.ShowReturnValues == true;

    private readonly Debugger.Common.IExpressionRangeProvider myExpressionRangeProvider;
    private readonly IValueRoleFactory<ICorValue> myValueRoleFactory;
    private readonly CorDebuggerSession mySession;
    private readonly ILogger myLogger;
    private readonly IValueServicesFacade<ICorValue> myServicesFacade;
    /// <summary>
    /// Breakpoints planted for the current step, matched by identity in TryHandleBreakpoint and
    /// deactivated in ClearReturnValueInfo.
    /// </summary>
    private readonly List<ReturnValueBreakpoint> myReturnValueBreakpoints = new();
    /// <summary>
    /// Values captured so far, in the order their breakpoints fired; each holder may own a handle
    /// that is released on clear.
    /// </summary>
    private readonly List<ReturnValueAsyncHolder> myCollectedReturnValues = new();
    private readonly ReturnValueCacheEntry myLastExpressionList = new();

    /// <summary>
    /// Thread whose step planted the breakpoints: hits on other threads are skipped, values are
    /// shown only for its frames, and its app domain is used when copying primitive results.
    /// </summary>
    private ICorDebugThread mySteppingThread;
    /// <summary>
    /// Goes false once a step over plants breakpoints, so later step overs add none until
    /// ClearReturnValueInfo sets it back.
    /// </summary>
    private bool myFirstStep = true;

    public ReturnValueManager(
      Debugger.Common.IExpressionRangeProvider expressionRangeProvider,
      IValueRoleFactory<ICorValue> valueRoleFactory,
      CorDebuggerSession session,
      ILogger logger,
      IValueServicesFacade<ICorValue> servicesFacade)
    {
      myExpressionRangeProvider = expressionRangeProvider;
      myValueRoleFactory = valueRoleFactory;
      mySession = session;
      myLogger = logger;
      myServicesFacade = servicesFacade;
    }

    public IEnumerable<IValueEntity> GetAdditionalLocals(IStackFrame frame)
    {
      if (!IsEnabled)
        yield break;

      // Values are offered for any frame of the stepping thread, not only the frame that made the
      // calls.
      var corFrame = StackFrameEx.CorFrame(frame);
      var thread = corFrame.GetChain().GetThread();
      if (mySteppingThread != thread)
        yield break;

      // The stopwatch cookie stays open across the yields, so the trace measures the caller's
      // whole enumeration.
      using (myLogger.Trace().StopwatchCookie("Collect return values"))
      foreach (var returnValueHolder in myCollectedReturnValues)
        yield return new ReturnValueReference(returnValueHolder, frame, myValueRoleFactory).ToValue(myServicesFacade);
    }

    public void BeforeStepInto(CorStepContext stepContext)
    {
    }

    public void BeforeStepOut(CorStepContext stepContext)
    {
      if (!IsEnabled)
        return;

      // Step out reads the return value in the caller, so the current frame is needed to reach it.
      if (stepContext.Frame != null)
        SetReturnValueBreakpointsOut(stepContext.Thread, stepContext.Frame);
    }

    public void BeforeStepOver(CorStepContext stepContext)
    {
      if (!IsEnabled)
        return;

      var activeFrame = stepContext.Frame;
      if (activeFrame == null)
        return;

      var corDebugThread = stepContext.Thread;
      // CurrentSequencePoint carries the IL range of the step, and only the first step over in a
      // series plants breakpoints.
      if (stepContext.CurrentSequencePoint.HasValue && myFirstStep)
        SetReturnValueBreakpointsOver(corDebugThread, activeFrame, stepContext.CurrentSequencePoint.Value);
    }

    public void BeforeSmartStepInto(SmartStepIntoInfo smartStepIntoInfo)
    {
    }

    public void OnDebuggerBreak()
    {
    }

    bool IEarlyBreakpointHandler.TryHandleBreakpoint(ICorDebugThread thread, ICorDebugBreakpoint breakpoint)
    {
      if (!IsEnabled)
        return false;

      // Only breakpoints from this list are claimed; any other breakpoint falls through to false
      // so other handlers can take it.
      foreach (var retValBreakpoint in myReturnValueBreakpoints)
      {
        try
        {
          if (retValBreakpoint.Breakpoint != breakpoint)
            continue;

          // A hit on another thread is still claimed and the process resumed, so it never becomes
          // a user stop.
          if (thread != mySteppingThread)
          {
            myLogger.Trace()?.Log($"Return value breakpoint was hit on thread {thread.GetThreadId()} but initial stepping thread was {mySteppingThread?.GetThreadId() ?? -1L}. Skipping.");
            thread.GetProcess().ContinueAllThreadsWithTimeStamp(mySession);
            return true;
          }

          var activeFrame = thread.GetActiveFrame();
          // Without a frame there is nothing to read; the breakpoint is still taken and the process
          // resumed.
          if (activeFrame == null)
          {
            thread.GetProcess().ContinueAllThreadsWithTimeStamp(mySession);
            return true;
          }

          var function = retValBreakpoint.Breakpoint.GetFunction();
          var module = function.GetModule();
          var reader = mySession.GetReaderForModule(module);
          var metadata = mySession.GetMetadataForModule(module);
          var (functionName, shortName) = retValBreakpoint.GetFunctionAndShortName(metadata);
          // The name task starts before the value is read so resolution runs alongside; it is
          // waited on only when a presentation is requested.
          var functionNameTask = TryGetFunctionNameAsync(function, reader, retValBreakpoint, shortName, functionName);
          // A failed read is logged as a warning, but the hit is still claimed and the process
          // resumed below.
          try
          {
            UpdateReturnValues(activeFrame, retValBreakpoint, functionName, functionNameTask);
          }
          catch (Exception ex)
          {
            myLogger.Warn(ex, "Get return value failed");
          }
        }
        catch (Exception ex)
        {
          myLogger.Error(ex, "Failed to update return values");
        }

        // Reached for the matching breakpoint whether or not the read succeeded; returning here
        // means at most one entry is handled per hit.
        thread.GetProcess().ContinueAllThreadsWithTimeStamp(mySession);
        return true;
      }

      return false;
    }

    private void UpdateReturnValues(ICorDebugFrame frame, ReturnValueBreakpoint retValBreakpoint, string functionNameFromMetadata, Task<string> functionNameTask)
    {
      var ilFrame3 = frame.QIStrong<ICorDebugILFrame3>();
      // Reads the value for the call's IL offset; the breakpoint sits at a native offset where
      // that value is live.
      ilFrame3.GetReturnValueForILOffset(retValBreakpoint.IlOffset, out var returnValue).AssertSucceeded("ilFrame3.GetReturnValueForILOffset(retValBreakpoint.IlOffset, out var returnValue)");

      // A null reference has no object to pin, so it is stored as read.
      if (returnValue.QI<ICorDebugReferenceValue>()?.IsNull() == true)
      {
        myCollectedReturnValues.Add(new ReturnValueAsyncHolder(functionNameFromMetadata, functionNameTask, returnValue, myLogger));
        return;
      }

      // When no strong handle is available, the value must be a value type or a primitive for the
      // copy path below.
      var strongHandle = returnValue.GetStrongHandleValue();
      Func<ICorDebugValue> valueFactory = null;
      if (strongHandle != null)
        returnValue = strongHandle.QIStrong<ICorDebugValue>();
      else
      {
        var elementType = returnValue.Type();
        var exactType = returnValue.GetExactType();

        ICorDebugClass valueClass;
        // Value types use their own class, while primitives are mapped to their class in the
        // stepping thread's app domain; anything else throws, and TryHandleBreakpoint logs it.
        if (elementType == CorElementType.ELEMENT_TYPE_VALUETYPE)
          valueClass = exactType.GetClass();
        else if (elementType.IsPrimitive())
          valueClass = CorMetadataUtil.GetCorTypeClass(exactType, mySession, mySteppingThread.GetAppDomain());
        else
          throw new ArgumentOutOfRangeException();

        var copy = returnValue;
        // On first request, the factory creates an instance of the class without running a
        // constructor and copies the captured value into it.
        valueFactory = () =>
        {
          var result = mySession.NewObjectNoCtor(valueClass, mySteppingThread, null);
          copy.CopyTo(result.Unwrap());
          return result;
        };
        // Value is left null so ReturnValueReference knows to use the factory.
        returnValue = null;
      }

      myCollectedReturnValues.Add(new ReturnValueAsyncHolder(functionNameFromMetadata, functionNameTask, returnValue, myLogger, valueFactory));
    }

    private async Task<string> TryGetFunctionNameAsync(ICorDebugFunction callerFunction, IManagedSymbolReader reader, ReturnValueBreakpoint retValBreakpoint, string shortName, string functionName)
    {
      // Without symbols, the metadata name is the only name available.
      if (reader == null)
        return functionName;

      var methodToken = callerFunction.GetToken();
      var method = reader.GetMethod(methodToken);
      // Picks the sequence point that covers the call: the last one starting at or before its IL
      // offset. Example: points at 0x00, 0x0C and 0x1A with the call at 0x14 give the point at
      // 0x0C.
      var sequencePoint = method?.SequencePoints.LastOrDefault(x => x.Offset <= retValBreakpoint.IlOffset);
      if (sequencePoint == null || sequencePoint.IsHidden)
        return functionName;

      // Fast path: the cache already holds the call sites for this exact document range.
      var expressionList = myLastExpressionList.TryGetExpressionList(
        sequencePoint.Document.Url.ResolveUserPathOrConvertUrl().Path,
        sequencePoint.StartLine,
        sequencePoint.StartColumn,
        sequencePoint.EndLine,
        sequencePoint.EndColumn);

      if (expressionList == null)
      {
        // Path resolution and hash checking touch the file system, so they run on the thread pool.
        var realPath = await Task.Run(() => TryGetRealPath(sequencePoint));
        if (realPath.IsNullOrEmpty())
          return functionName;

        expressionList = await UpdateExpressionListAsync(realPath, sequencePoint);
      }

      // Falls back to the metadata name when no call site matches.
      return TryGetFunctionName(retValBreakpoint, shortName, expressionList) ?? functionName;
    }

    private string TryGetRealPath(IManagedSequencePoint sequencePoint)
    {
      var resolvedPath = sequencePoint.Document.Url.ResolveUserPathOrConvertUrl();
      var realPath = resolvedPath.Path;
      if (realPath.IsNullOrEmpty())
        return null;

      var checksum = sequencePoint.Document.Checksum;
      // Only a file present on the debug machine whose checksum passes the session's hash check is
      // used, so expression text is taken from the matching source.
      if (checksum == null || !resolvedPath.ExistsOnDebugMachine() || mySession.HashChecker.CheckHash(FileSystemPath.TryParse(realPath), checksum, false) == false)
        return null;

      return realPath;
    }

    private static string TryGetFunctionName(ReturnValueBreakpoint retValBreakpoint, string shortName, IReadOnlyList<Debugger.Common.ExpressionCallSite> expressionList)
    {
      // CallIndex is the call's position among the calls of its range and must line up with the
      // provider's call sites; the -1 from a failed lookup is rejected here.
      if (expressionList.IsNullOrEmpty() || retValBreakpoint.CallIndex < 0 || retValBreakpoint.CallIndex >= expressionList.Count)
        return null;

      var callSite = expressionList[retValBreakpoint.CallIndex];
      // The short-name check confirms that the indexed call site names the same method as the
      // breakpoint's call.
      return callSite.MetadataName != shortName ? null : callSite.ExpressionText;
    }

    private async Task<IReadOnlyList<Debugger.Common.ExpressionCallSite>> UpdateExpressionListAsync(string realPath, IManagedSequencePoint sequencePoint)
    {
      return await myLastExpressionList.GetOrUpdateAsync(realPath, sequencePoint.StartLine, sequencePoint.StartColumn, sequencePoint.EndLineOrStartLineIfInvalid(), sequencePoint.EndColumnOrMaxValue(), myExpressionRangeProvider);
    }

    private void SetReturnValueBreakpointsOver(ICorDebugThread corDebugThread, ICorDebugFrame activeframe, COR_DEBUG_STEP_RANGE range)
    {
      // Cleared before any work, so even a failure below stops later step overs from planting
      // breakpoints.
      myFirstStep = false;
      try
      {
        var currentFunction = activeframe.GetFunction();
        var nativeCode = currentFunction.GetNativeCode();
        var nativeCode3 = nativeCode.QIStrong<ICorDebugCode3>();
        // An end offset of uint.MaxValue is handled as a step out, capturing the value in the
        // caller.
        if (range.endOffset == uint.MaxValue)
          SetReturnValueBreakpointsOut(corDebugThread, activeframe);
        else
          SetReturnValueBreakpoints(corDebugThread, range.startOffset, range.endOffset, currentFunction, nativeCode3, usePsi: true, predefinedCallIndex: -1);
      }
      catch (Exception ex)
      {
        myLogger.Warn(ex, "Failed to set return value breakpoints (over)");
      }
    }

    private void SetReturnValueBreakpointsOut(ICorDebugThread corDebugThread, ICorDebugFrame currentFrame)
    {
      try
      {
        var callerFrame = currentFrame.GetCaller();
        if (callerFrame == null)
          return;

        var ilFrame = callerFrame.QIStrong<ICorDebugILFrame>();
        // The caller's IL IP marks where the call in progress sits.
        ilFrame.GetIP(out var eip, out _).AssertSucceeded("Could not get ip from IL frame");
        var callerFunction = ilFrame.GetFunction();
        var nativeCode = callerFunction.GetNativeCode();
        var nativeCode3 = nativeCode.QIStrong<ICorDebugCode3>();
        var reader = mySession.GetReaderForModule(callerFunction.GetModule());
        var managedMethod = reader?.GetMethod(callerFunction.GetToken());

        var index = -1;
        if (managedMethod != null)
        {
          IManagedSequencePoint lastSp = null;
          // The loop assumes sequence points come in offset order: it stops at the first one past
          // the IP, leaving lastSp as the one containing it.
          foreach (var sp in managedMethod.SequencePoints)
          {
            if (sp.Offset > eip)
              break;

            lastSp = sp;
          }

          if (lastSp != null)
            index = GetCallIndex((uint)lastSp.Offset, uint.MaxValue, eip, callerFunction);
        }

        // With onlyFirst, breakpoints go only to the first call from the IP onward that yields
        // live offsets, labelled with the precomputed index.
        SetReturnValueBreakpoints(corDebugThread, eip, uint.MaxValue, callerFunction, nativeCode3, onlyFirst: true, usePsi: false, predefinedCallIndex: index);
      }
      catch (Exception ex)
      {
        myLogger.Warn(ex, "Failed to set return value breakpoints (out)");
      }
    }

    internal void ClearReturnValueInfo()
    {
      try
      {
        // Bumps the cache generation, so any GetOrUpdateAsync in flight returns null instead of
        // storing its result.
        myLastExpressionList.Invalidate();
        foreach (var returnValueBreakpoint in myReturnValueBreakpoints)
          returnValueBreakpoint.Breakpoint.Activate(false);
        myReturnValueBreakpoints.Clear();

        foreach (var returnValueAsyncHolder in myCollectedReturnValues)
          returnValueAsyncHolder.Dispose();
        myCollectedReturnValues.Clear();

        mySteppingThread = null;
        // Lets the next step over plant breakpoints again.
        myFirstStep = true;
      }
      catch (Exception ex)
      {
        myLogger.Error(ex, "Failed to ClearReturnValueInfo");
      }
    }

    private void SetReturnValueBreakpoints(ICorDebugThread corDebugThread, uint start, uint end, ICorDebugFunction function, ICorDebugCode3 nativeCode, bool onlyFirst = false, bool usePsi = true, int predefinedCallIndex = -1)
    {
      // Recorded here so that hits on other threads can be told apart.
      mySteppingThread = corDebugThread;
      var callIndex = 0;
      foreach (var instruction in function.EnumerateILInstructions(start, end))
      {
        switch (instruction.Code.Value)
        {
          case OpcodeValue.Call:
          case OpcodeValue.Callvirt:
          case OpcodeValue.Calli:
            // Up to 8 native offsets per call; a single call can have several places where its
            // return value is live.
            var ip = new uint [8];
            var result = nativeCode.GetReturnValueLiveOffset((uint)instruction.Offset, 8, out var pcount, ip);
            // A call whose live offsets cannot be read gets no breakpoint but still counts toward
            // callIndex.
            if (!result.FAILED())
            {
              for (var i = 0; i < pcount; i++)
              {
                nativeCode.QueryInterface<ICorDebugCode>().CreateBreakpoint(ip[i], out var breakpoint);
                breakpoint.Activate(true);
                var token = 0u;
                // The calli operand is a signature rather than a method, so its token stays 0.
                if (instruction.Code.Value is OpcodeValue.Call or OpcodeValue.Callvirt)
                  token = ((MetadataToken)instruction.Operand).Value;
                myReturnValueBreakpoints.Add(new ReturnValueBreakpoint(breakpoint, (uint)instruction.Offset, token, usePsi ? callIndex : predefinedCallIndex));
              }

              // With onlyFirst, stops after the first call that got breakpoints; calls that failed
              // before it are passed over.
              if (onlyFirst)
                return;
            }

            // Incremented per IL call, so every native return point of a call shares its index.
            callIndex++;
            break;
        }
      }
    }

    /// <summary>
    /// Returns the zero-based position, among the call instructions from start, of the first call
    /// at or after callOffset, or -1 if no call in the range qualifies.
    /// </summary>
    private int GetCallIndex(uint start, uint end, uint callOffset, ICorDebugFunction function)
    {
      var callIndex = 0;
      foreach (var instruction in function.EnumerateILInstructions(start, end))
      {
        switch (instruction.Code.Value)
        {
          case OpcodeValue.Call:
          case OpcodeValue.Callvirt:
          case OpcodeValue.Calli:
            if (instruction.Offset >= callOffset)
              return callIndex;

            callIndex++;
            break;
        }
      }

      return -1;
    }

    /// <summary>
    /// Pairs a captured value, or a factory that rebuilds it, with the metadata name and the
    /// pending source-level name.
    /// </summary>
    internal class ReturnValueAsyncHolder : IDisposable
    {
      [CanBeNull]
      public readonly Func<ICorDebugValue> ValueFactory;

      public string FunctionNameFromMetadata { get; }

      private readonly ILogger myLogger;
      [CanBeNull]
      public ICorDebugValue Value { get; }

      private readonly Task<string> myFunctionNameTask;

      public ReturnValueAsyncHolder(string functionNameFromMetadata, Task<string> functionNameTask, ICorDebugValue value, ILogger logger, Func<ICorDebugValue> factory = null)
      {
        myLogger = logger;
        ValueFactory = factory;
        myFunctionNameTask = functionNameTask;
        FunctionNameFromMetadata = functionNameFromMetadata;
        Value = value;
      }

      public string TryGetFunctionName(CancellationToken token)
      {
        try
        {
          // Blocks for up to 10 seconds, and a timeout yields null; the filter lets cancellation
          // propagate while other errors are logged.
          return myFunctionNameTask.Wait(HostRequestTimeOut, token) ? myFunctionNameTask.Result : null;
        }
        catch (Exception ex) when (!ex.IsOperationCanceled())
        {
          myLogger.Error(ex, "Failed to get function name");
          return null;
        }
      }

      public void Dispose()
      {
        try
        {
          // Only values held as handles are released here, and COM errors during release are
          // ignored.
          Value.QI<ICorDebugHandleValue>()?.Dispose().AssertSucceeded("(Value as ICorDebugHandleValue)?.Dispose()");
        }
        catch (COMException)
        {
        }
      }
    }

    /// <summary>
    /// Exposes one captured value as a read-only local; a factory-backed value is built on the
    /// first GetValue and cached.
    /// </summary>
    public class ReturnValueReference : IValueReference<ICorValue>
    {
      private readonly ReturnValueAsyncHolder myReturnValueAsyncHolder;
      private readonly IValueRoleFactory<ICorValue> myValueRoleFactory;

      [CanBeNull]
      private readonly Func<ICorDebugValue> myFactory;

      [CanBeNull]
      private ICorValue myValue;

      internal ReturnValueReference(ReturnValueAsyncHolder returnValueAsyncHolder, IStackFrame frame, IValueRoleFactory<ICorValue> valueRoleFactory)
      {
        myReturnValueAsyncHolder = returnValueAsyncHolder;
        OriginatingFrame = frame;
        myValueRoleFactory = valueRoleFactory;
        if (returnValueAsyncHolder.Value == null)
        {
          // NotNull asserts that a holder without a value was built with a factory.
          myFactory = returnValueAsyncHolder.ValueFactory.NotNull();
        }
        else
        {
          myValue = SimpleCorValue.Create(returnValueAsyncHolder.Value);
        }
      }

      public string TryGetFunctionPresentation(CancellationToken token)
      {
        return myReturnValueAsyncHolder.TryGetFunctionName(token);
      }

      public IMetadataTypeLite DeclaredType => null;

      public string DefaultName => myReturnValueAsyncHolder.FunctionNameFromMetadata;

      public IValueRole GetPrimaryRole(IValueFetchOptions options)
      {
        return myValueRoleFactory.GetPrimaryRole(this, options);
      }

      public ICorValue GetValue(IValueFetchOptions options)
      {
        if (myValue != null)
        {
          return myValue;
        }

        return myValue = SimpleCorValue.Create(myFactory());
      }

      public bool IsWriteable => false;

      public void SetValue(ICorValue value, IValueFetchOptions options)
      {
        throw new NotSupportedException();
      }

      public ValueOriginKind OriginKind => ValueOriginKind.ReturnValue;

      public ValueFlags DefaultFlags => ValueFlags.IsReadOnly;

      public IStackFrame OriginatingFrame { get; }

      public IDebuggerHierarchyObject Parent => OriginatingFrame;

      public IValueRoleFactory<ICorValue> RoleFactory => myValueRoleFactory;

      public bool HasValue() => true;
    }

    /// <summary>
    /// Single-entry cache of the call sites for the last requested source range. Invalidate
    /// increments a generation counter, and async updates compare against it to detect that they
    /// were overtaken and drop their result.
    /// </summary>
    private class ReturnValueCacheEntry
    {
      private long myTimestamp;

      private Entry myKey = Entry.Empty;
      private IReadOnlyList<Debugger.Common.ExpressionCallSite> myExpressionList;
      private Task<IReadOnlyList<Debugger.Common.ExpressionCallSite>> myTask;

      internal struct Entry : IEquatable<Entry>
      {
        public readonly FileSystemPath FilePath;
        public readonly int StartLine;
        public readonly int StartCol;
        public readonly int EndLine;
        public readonly int EndCol;

        public Entry(string filePath, int startLine, int startCol, int endLine, int endCol)
        {
          FilePath = FileSystemPath.TryParse(filePath);
          StartLine = startLine;
          StartCol = startCol;
          EndLine = endLine;
          EndCol = endCol;
        }

        public bool Equals(Entry other)
        {
          return Equals(FilePath, other.FilePath) && StartLine == other.StartLine && StartCol == other.StartCol
            && EndLine == other.EndLine && EndCol == other.EndCol;
        }

        public override bool Equals(object obj)
        {
          return obj is Entry other && Equals(other);
        }

        public override int GetHashCode()
        {
          unchecked
          {
            var hashCode = FilePath != null ? FilePath.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ StartLine;
            hashCode = (hashCode * 397) ^ StartCol;
            hashCode = (hashCode * 397) ^ EndLine;
            hashCode = (hashCode * 397) ^ EndCol;
            return hashCode;
          }
        }

        public static readonly Entry Empty = new(string.Empty, 0, 0, 0, 0);
      }

      public void Invalidate()
      {
        lock (this)
        {
          myKey = Entry.Empty;
          myExpressionList = null;
          myTask = null;
          myTimestamp++;
        }
      }

      public IReadOnlyList<Debugger.Common.ExpressionCallSite> TryGetExpressionList(string filePath, int startLine, int startCol, int endLine, int endCol)
      {
        var key = new Entry(filePath, startLine, startCol, endLine, endCol);
        return TryGetExpressionList(key);
      }

      private IReadOnlyList<Debugger.Common.ExpressionCallSite> TryGetExpressionList(Entry otherKey)
      {
        lock (this)
        {
          // Returns the list only for the exact same range; while a request for that range is
          // still pending, this yields null.
          return myKey.Equals(otherKey) ? myExpressionList : null;
        }
      }

      /// <summary>
      /// Unlike the synchronous lookup, this also awaits a request already in flight for the same
      /// key, so concurrent callers share one provider call.
      /// </summary>
      private async Task<IReadOnlyList<Debugger.Common.ExpressionCallSite>> TryGetExpressionListAsync(Entry otherKey)
      {
        Task<IReadOnlyList<Debugger.Common.ExpressionCallSite>> task;
        lock (this)
        {
          if (!myKey.Equals(otherKey))
            return null;

          var expressionList = myExpressionList;
          if (expressionList != null)
            return expressionList;

          task = myTask;
        }

        return task != null ? await task : null;
      }

      public async Task<IReadOnlyList<Debugger.Common.ExpressionCallSite>> GetOrUpdateAsync(string filePath, int startLine,
        int startCol,
        int endLine,
        int endCol,
        Debugger.Common.IExpressionRangeProvider provider)
      {
        // The generation is read first, and each later check compares against it so an Invalidate
        // at any point aborts the update.
        var timestamp = Volatile.Read(ref myTimestamp);
        var otherKey = new Entry(filePath, startLine, startCol, endLine, endCol);
        var value = TryGetExpressionList(otherKey) ?? await TryGetExpressionListAsync(otherKey);
        if (value != null)
          return value;
        if (timestamp != myTimestamp)
          return null;

        // The provider is called outside the lock; only publishing the key and task is guarded,
        // after rechecking the generation.
        var task = provider.GetExpressionListForRangeAsync(filePath, startLine, startCol, endLine, endCol);
        lock (this)
        {
          if (timestamp != myTimestamp)
            return null;

          myKey = otherKey;
          // Publishing the task lets concurrent requests for the same range await it instead of
          // starting their own.
          myTask = task;
        }

        var result = await task;
        lock (this)
        {
          // If Invalidate ran while awaiting, the finished result is discarded and null returned.
          if (timestamp != myTimestamp)
            return null;

          myKey = otherKey;
          myExpressionList = result;
          myTask = null;
          return result;
        }
      }
    }
  }
}
