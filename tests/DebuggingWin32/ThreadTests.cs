/*
 * Checks how debuggee threads are named from managed Thread objects added to the process,
 * including which one counts as the main thread. It also checks how the active frame is found when
 * the stack is empty, when a managed frame is on top and when a native frame is on top. The
 * throwing getter and the Try form must agree in each case.
 */
using System;
using System.Reflection;
using System.Threading;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class ThreadTests
  {
    private const string Source = "public class Worker { public int Add(int a, int b) { return a + b; } }";

    /// <summary>
    /// The name the session shows for a thread of the debuggee, and whether it takes it for the main thread.
    /// </summary>
    private static (string, bool) NameOf(CorDebuggee debuggee, Thread thread)
    {
      // The host thread is added to the process as one of its threads, and its name and
      // main-thread flag are read through the session.
      var corThread = debuggee.Session.CorProcess.AddThread(thread);
      return (corThread.GetFriendlyThreadName(debuggee.Session), corThread.IsMainThread(debuggee.Session));
    }

    [Fact]
    public void AThreadIsNamedFromItsManagedThreadsFields()
    {
      using var debuggee = new CorDebuggee(Source, "ThreadNames");
      var named = new Thread(() => { }) {Name = "Loader"};
      Assert.Equal(("Loader", false), NameOf(debuggee, named));
      // An unnamed thread gives an empty name and is not the main thread.
      Assert.Equal(("", false), NameOf(debuggee, new Thread(() => { })));

      // The process's first thread has managed id 1; a thread object of that id stands for it here.
      var first = new Thread(() => { });
      // A managed thread id cannot be set through the public API, so the private field is written
      // by reflection.
      typeof(Thread).GetField("_managedThreadId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(first, 1);
      Assert.Equal(("Main Thread", true), NameOf(debuggee, first));
    }

    [Fact]
    public void TheActiveFrameIsTheTopManagedFrameWithItsSymbols()
    {
      using var debuggee = new CorDebuggee(Source, "ThreadFrames");
      // With nothing entered the stack has no frame: the getter throws and the Try form returns
      // false.
      var error = Assert.Throws<NotSupportedException>(() => debuggee.Thread.GetActiveFrameInformation(debuggee.Session));
      Assert.Equal("There is no active frame on the stack", error.Message);
      Assert.False(debuggee.Thread.TryGetActiveFrameInformation(debuggee.Session, out _, out _));

      var method = debuggee.Method("Worker", "Add");
      // Add is entered at IL offset 2, with a locals array sized to the method body's local
      // variables.
      debuggee.Thread.Enter(method, 2, Activator.CreateInstance(method.DeclaringType), new object[] {1, 2}, new object[method.GetMethodBody().LocalVariables.Count]);
      var (frame, symbols) = debuggee.Thread.GetActiveFrameInformation(debuggee.Session);
      // The frame's IP is the offset 2 it was entered at, mapped exactly, and its symbols carry
      // Add's token.
      Assert.Equal((2u, CorDebugMappingResult.MAPPING_EXACT), frame.GetIPAndMappingResult());
      Assert.Equal((uint) method.MetadataToken, symbols.Token);
      Assert.True(debuggee.Thread.TryGetActiveFrameInformation(debuggee.Session, out _, out var trySymbols));
      Assert.Equal(symbols.Token, trySymbols.Token);

      // A native frame on top gives a different message, and the Try form returns false with a
      // null IL frame.
      debuggee.Thread.EnterNative(0);
      error = Assert.Throws<NotSupportedException>(() => debuggee.Thread.GetActiveFrameInformation(debuggee.Session));
      Assert.Equal("The active frame is not a managed function", error.Message);
      Assert.False(debuggee.Thread.TryGetActiveFrameInformation(debuggee.Session, out var ilFrame, out _));
      Assert.Null(ilFrame);
    }
  }
}
