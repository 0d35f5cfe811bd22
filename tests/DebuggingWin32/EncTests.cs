/*
 * Tests how edit and continue handles active statements. The main test enters Worker.Add on two
 * threads and builds active statements both for a frame stopped inside a statement and for one
 * stopped at a statement's start. It then compiles an edited version that inserts a line before
 * the active one and passes the new sequence points to the session's remapping manager. Once the
 * edit is applied, the remapping data moves the leaf frame's IL offset to the new statement, and
 * the thread's top frame is replaced once by a frame of version 2. A second test checks that an
 * offsets manager updates only the mapper whose range contains the offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.Utils;
using Tests.DebuggerCommon;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class EncTests
  {
    private const string Old = @"public class Worker
{
  public int Add(int a, int b)
  {
    var sum = a + b;
    return sum;
  }
}";

    private const string New = @"public class Worker
{
  public int Add(int a, int b)
  {
    var twice = a * 2;
    var sum = a + b;
    return sum;
  }
}";

    /// <summary>
    /// The method is entered on a separate, unstarted thread, so that the function and its symbols
    /// are got without touching the stack of debuggee.Thread.
    /// </summary>
    private static IManagedSymbolMethod Symbols(CorDebuggee debuggee, MethodBase method) =>
      CorSymbolUtil.GetSymbolMethod(debuggee.Session.CorProcess.AddThread(new Thread(() => { })).Enter(method, 0, null, new object[2], new object[3]).GetFunction(), debuggee.Session);

    /// <summary>
    /// Single throws unless exactly one sequence point starts on the line.
    /// </summary>
    private static IManagedSequencePoint PointAt(IManagedSymbolMethod method, int line) => method.SequencePoints.Single(point => point.StartLine == line);

    private static ActiveStatement Statement(CorDebuggee debuggee, ICorDebugILFrame frame, bool leaf) =>
      new ActiveStatementsBuilder(debuggee.Session, frame, debuggee.Thread.GetThreadId(), leaf).Build();

    [Fact]
    public void AFramesActiveStatementFollowsAnEditAndTheTopFrameIsRemappedToTheNewVersion()
    {
      using var debuggee = new CorDebuggee(Old, "EncOld");
      var method = debuggee.Method("Worker", "Add");
      var oldSum = PointAt(Symbols(debuggee, method), 5);
      var other = debuggee.Session.CorProcess.AddThread(new Thread(() => { }));
      // One IL byte past the statement's start, so the frame stops inside the statement rather
      // than at its beginning.
      var midStatement = other.Enter(method, oldSum.Offset + 1, new object(), new object[] {1, 2}, new object[2]);
      // Inside a statement, the frame is marked Stale when it is the leaf and PartiallyExecuted
      // when it is not.
      Assert.Equal(ActiveStatementFlags.LeafFrame | ActiveStatementFlags.MethodUpToDate | ActiveStatementFlags.Stale, Statement(debuggee, midStatement, true).Flags);
      Assert.Equal(ActiveStatementFlags.NonLeafFrame | ActiveStatementFlags.PartiallyExecuted | ActiveStatementFlags.MethodUpToDate, Statement(debuggee, midStatement, false).Flags);

      var threadId = debuggee.Thread.GetThreadId();
      // This frame is at the statement's start, so its active statement is a leaf frame of version
      // 1 with the method up to date.
      var frame = debuggee.Thread.Enter(method, oldSum.Offset, new object(), new object[] {1, 2}, new object[2]);
      var statement = Statement(debuggee, frame, true);
      Assert.Equal((oldSum.Offset, 1, ActiveStatementFlags.LeafFrame | ActiveStatementFlags.MethodUpToDate),
        (statement.InstructionId.IlOffset, statement.InstructionId.Method.Version, statement.Flags));
      Assert.Equal(new PositionSpan(5, 5, 5, 21), statement.Span);
      Assert.Equal(Path.Combine(Path.GetDirectoryName(debuggee.Dll), "Worker.cs"), statement.DocumentPath);
      Assert.Equal(new[] {threadId}, statement.ThreadIds);
      // Nothing has been edited yet, so the top frame is left as it is.
      Assert.False(debuggee.Thread.UpdateTopFrameIfChanged(debuggee.Session));

      // The edit inserts a statement before the active one, which moves down a line and further into the IL.
      var newMethod = Symbols(debuggee, Assembly.LoadFrom(Target.Compile(New, "EncNew")).GetType("Worker").GetMethod("Add"));
      var newSum = PointAt(newMethod, 6);
      // The inserted statement adds IL before the sum statement, so that statement's offset grows.
      Assert.True(newSum.Offset > oldSum.Offset);
      var newSpan = new PositionSpan(6, 5, 6, 21);
      var manager = debuggee.Session.ActiveStatementsRemappingManager;
      Assert.True(manager.Update(new ActiveStatementDelta(statement.InstructionId, newSpan, statement.Flags), newMethod, new[] {threadId}));
      frame.GetFunction().ApplyEdit();
      var mvid = statement.InstructionId.Method.Mvid;
      // Remapping data is found for the version-1 frame at the old offset; asking for version 2
      // finds none, because the data is keyed by the version the frame ran.
      Assert.True(manager.TryGetNewRemappingData(mvid, statement.InstructionId.Method.Token, threadId, oldSum.Offset, 1, out var remapping));
      Assert.Equal((newSum.Offset, true), (remapping.NewOffset, remapping.IsLeaf));
      Assert.False(manager.TryGetNewRemappingData(mvid, statement.InstructionId.Method.Token, threadId, oldSum.Offset, 2, out _));
      // The frame has not been remapped yet, so it still reports version 1; it loses
      // MethodUpToDate because the method was edited, and it already carries the new span.
      var stale = Statement(debuggee, frame, true);
      Assert.Equal((1, ActiveStatementFlags.LeafFrame, newSpan), (stale.InstructionId.Method.Version, stale.Flags, stale.Span));

      // The first call moves the top frame to version 2 at the new offset; a second call finds
      // nothing left to change.
      Assert.True(debuggee.Thread.UpdateTopFrameIfChanged(debuggee.Session));
      var remapped = (ICorDebugILFrame) debuggee.Thread.GetActiveFrame();
      Assert.Equal(((uint) newSum.Offset, 2u), (remapped.GetIPAndMappingResult().Item1, remapped.GetFunction().GetVersionNumber()));
      Assert.False(debuggee.Thread.UpdateTopFrameIfChanged(debuggee.Session));
    }

    [Fact]
    public void AnUpdateOfAnOffsetChangesOnlyTheStatementThatHoldsIt()
    {
      var manager = new ActiveOffsetsMappingManager();
      manager.Add(new ActiveOffsetsMapper(true, new OffsetsPair(0, 9), new OffsetsAndSources(new OffsetsPair(0, 9), new PositionSpan(1, 1, 1, 9))));
      manager.Add(new ActiveOffsetsMapper(true, new OffsetsPair(10, 20), new OffsetsAndSources(new OffsetsPair(10, 20), new PositionSpan(2, 1, 2, 9))));
      manager.Update(15, new OffsetsAndSources(new OffsetsPair(30, 40), new PositionSpan(5, 1, 5, 9)));

      Assert.True(manager.TryGetNewRemappingData(5, out var first));
      Assert.True(manager.TryGetNewPositionSpan(5, out var firstSpan));
      Assert.Equal((5, new PositionSpan(1, 1, 1, 9)), (first.NewOffset, firstSpan));
      Assert.True(manager.TryGetNewRemappingData(15, out var second));
      // The offset keeps its place within the range: 15 - 10 + 30 = 35.
      Assert.Equal(35, second.NewOffset);
    }
  }
}
