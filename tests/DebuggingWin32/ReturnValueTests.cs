/*
 * Steps over statements of a Worker method entered in the debuggee and reads the return values
 * that the registered additional-values providers report for the frame. The tests check the names
 * and values per call in call order, how values are named by call sites depending on whether the
 * source on disk is unchanged, and breakpoints hit without a frame or on another thread. They also
 * check that nothing is collected when the option is off. Each debuggee is built under a fresh
 * assembly name from a shared counter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Debugger.Common;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util.Interop;
using MetadataLite.Services;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Steppers.Impl;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class ReturnValueTests
  {
    private const string Source = @"
public class Worker
{
  public int Twice(int x) => x * 2;
  public string Describe(int n) => ""n="" + n;
  public object Nothing() => null;

  public string Run()
  {
    var text = Describe(Twice(21));
    var nothing = Nothing();
    return text;
  }

  public int Sum(int a, int b)
  {
    var x = Twice(Twice(a) + Twice(b) * 3 % 5 - a);
    return x;
  }
}
";

    [Fact]
    public void StepOverShowsTheReturnValuesOfTheStatementsCalls()
    {
      using var debuggee = Debuggee(out var frame);
      debuggee.Session.StepOver(debuggee.Thread);
      // The first statement of Run calls Twice(21), which gives 42, and then Describe(42), which
      // gives "n=42", in that order.
      Assert.Equal(new object[] {"Worker.Twice", 42, "Worker.Describe", "n=42"}, Values(debuggee, frame).SelectMany(value => new[] {value.Name, value.Value}));
      Assert.True(Running(debuggee));

      debuggee.Session.StepOver(debuggee.Thread);
      // The second step reports only the next statement's call; Nothing returns a null reference,
      // which Read turns into null.
      Assert.Equal(new object[] {"Worker.Nothing", null}, Values(debuggee, frame).SelectMany(value => new[] {value.Name, value.Value}));
    }

    [Fact]
    public void AStatementWithArgumentsAndArithmeticIsSteppedOver()
    {
      using var debuggee = new CorDebuggee(Source, "ReturnValues" + System.Threading.Interlocked.Increment(ref ourTargets));
      var frame = debuggee.Enter(debuggee.Method("Worker", "Sum"), 1, debuggee.Assembly.CreateInstance("Worker"), new object[] {3, 4});
      debuggee.Session.StepOver(debuggee.Thread);
      // Sum(3, 4): Twice(3) = 6, Twice(4) = 8, 8 * 3 % 5 = 4, 6 + 4 - 3 = 7, and Twice(7) = 14,
      // listed in evaluation order.
      Assert.Equal(new object[] {"Worker.Twice", 6, "Worker.Twice", 8, "Worker.Twice", 14}, Values(debuggee, frame).SelectMany(value => new[] {value.Name, value.Value}));
    }

    /// <summary>
    /// Unedited source with matching method names gives call-site texts. A source edited by a
    /// trailing comment falls back to method names. A call site naming Other leaves only the first
    /// value with its method name.
    /// </summary>
    [Theory]
    [InlineData(false, "Twice", "Twice(21)", "Describe(Twice(21))")]
    [InlineData(true, "Twice", "Worker.Twice", "Worker.Describe")]
    [InlineData(false, "Other", "Worker.Twice", "Describe(Twice(21))")]
    public void ValuesAreNamedByTheCallSitesOfAnUnchangedSource(bool sourceEdited, string firstCallSiteMethod, string first, string second)
    {
      using var debuggee = Debuggee(out var frame);
      // Worker.cs is written beside the DLL, either equal to the compiled source or with a
      // trailing "//" added.
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(debuggee.Dll), "Worker.cs"), sourceEdited ? Source + "//" : Source, System.Text.Encoding.UTF8);
      ((CorDebuggee.Host) debuggee.Components.Resolve<IExpressionRangeProvider>()).CallSites = new[] {new ExpressionCallSite("Twice(21)", firstCallSiteMethod), new ExpressionCallSite("Describe(Twice(21))", "Describe")};
      debuggee.Session.StepOver(debuggee.Thread);
      Assert.Equal(new[] {first, second}, Values(debuggee, frame).Select(value => value.Presentation));
    }

    [Fact]
    public void ABreakpointWithoutAFrameOrOnAnotherThreadIsTakenAndTheProcessResumed()
    {
      using var debuggee = Debuggee(out var frame);
      ICorDebugFunctionBreakpoint hit = null;
      // Captures the first function breakpoint the process reports, the one the step-over set.
      debuggee.Session.CorProcess.Breakpoint += (_, breakpoint) => hit ??= (ICorDebugFunctionBreakpoint) breakpoint;
      debuggee.Session.StepOver(debuggee.Thread);

      // A new thread hitting that breakpoint must leave the process running.
      debuggee.Session.CorProcess.AddThread(new System.Threading.Thread(() => { })).Hit(hit);
      Assert.True(Running(debuggee));
      debuggee.Thread.Leave();
      // After Leave the debuggee's thread has no frame; hitting the breakpoint again still
      // resumes, and the two values from the step remain.
      debuggee.Thread.Hit(hit);
      Assert.True(Running(debuggee));
      Assert.Equal(2, Values(debuggee, frame).Length);
    }

    [Fact]
    public void NothingIsCollectedWhenReturnValuesAreNotShown()
    {
      using var debuggee = Debuggee(out var frame);
      debuggee.Session.Options.ShowReturnValues = false;
      debuggee.Session.StepOver(debuggee.Thread);
      Assert.Empty(Values(debuggee, frame));
    }

    /// <summary>
    /// Incremented with Interlocked to give every debuggee its own assembly name.
    /// </summary>
    private static int ourTargets;

    private static CorDebuggee Debuggee(out IStackFrame frame)
    {
      var debuggee = new CorDebuggee(Source, "ReturnValues" + System.Threading.Interlocked.Increment(ref ourTargets));
      frame = debuggee.Enter(debuggee.Method("Worker", "Run"), 1, debuggee.Assembly.CreateInstance("Worker"), new object[0]);
      return debuggee;
    }

    private static bool Running(CorDebuggee debuggee)
    {
      debuggee.Session.CorProcess.IsRunning(out var running);
      return running;
    }

    /// <summary>
    /// Gathers the extra locals of every registered provider for the frame and reads each as a
    /// return value reference: its default name, its value and its call-site presentation.
    /// </summary>
    private static (string Name, object Value, string Presentation)[] Values(CorDebuggee debuggee, IStackFrame frame) =>
      debuggee.Components.Resolve<IEnumerable<IAdditionalValuesProvider>>().SelectMany(provider => provider.GetAdditionalLocals(frame))
        .Select(value => (ReturnValueManager.ReturnValueReference) ((ReferenceBasedValue<ICorValue>) value).Reference)
        .Select(reference => (reference.DefaultName, Read(reference.GetValue(null).Value), reference.TryGetFunctionPresentation(default))).ToArray();

    /// <summary>
    /// Strings are read as text, primitives as their value, null references as null, and any other
    /// value is returned unchanged.
    /// </summary>
    private static object Read(ICorDebugValue value) => value.Unwrap() switch
    {
      ICorDebugStringValue text => LpwstrHelper.GetString(text.GetString, "The string cannot be read", true),
      ICorDebugGenericValue primitive => primitive.GetValue(),
      ICorDebugReferenceValue reference when reference.IsNull() => null,
      var other => other
    };
  }
}
