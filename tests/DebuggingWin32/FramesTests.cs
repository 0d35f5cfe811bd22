/*
 * Tests the properties that the session reports for stack frames, and the async frames it rebuilds
 * from a chain of awaits. Describe turns a frame's properties into one string of name, type,
 * namespace, module, file and line, language, origin, kind and flags, so a change in any of them
 * shows in the expected text. The async tests start a real Outer, Middle and Inner chain, find
 * Inner's boxed state machine through the runtime's private task fields, enter its MoveNext, and
 * check that the providers follow the continuations up to Middle and Outer. The test that deletes
 * the PDB builds its own debuggee under another name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CallStacks.Async;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class FramesTests
  {
    /// <summary>
    /// Members of any visibility that the type itself declares, without inherited ones; Field walks
    /// the base types itself for those.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;

    private const string Source = @"using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
namespace Target
{
  public class Box<T>
  {
    public U Pick<U>(T first, U second)
    {
      var picked = second;
      return picked;
    }

    public IEnumerable<int> Count()
    {
      yield return 1;
    }

    [DebuggerHidden]
    public static int Hidden() => 1;
  }

  public class Chain
  {
    public readonly TaskCompletionSource<int> Source = new TaskCompletionSource<int>();

    public async Task<int> Outer()
    {
      var value = await Middle(""tag"");
      return value;
    }

    public async Task<int> Middle<T>(T tag)
    {
      await Task.CompletedTask;
      var inner = await Inner();
      return inner + 1;
    }

    public async Task<int> Inner()
    {
      var value = await Source.Task;
      return value;
    }
  }
}
";

    /// <summary>
    /// The target assembly loads once into the process, so its tests share one debuggee.
    /// </summary>
    private static readonly Lazy<CorDebuggee> ourDebuggee = new Lazy<CorDebuggee>(() => new CorDebuggee(Source, "Frames"));

    /// <summary>
    /// Properties that are empty leave runs of spaces, as seen in the expected texts for native and
    /// async frames.
    /// </summary>
    private static string Describe(IStackFrameProperties p) =>
      $"{p.Name} {p.TypeSignature} {p.TypeNamespace} {System.IO.Path.GetFileName(p.ModuleName)} {System.IO.Path.GetFileName(p.SourceLocation.FileName?.ToString())}:{p.SourceLocation.Line} " +
      $"{p.Language} {p.Origin} {p.Kind}{(p.IsHidden ? " hidden" : "")}{(p.IsInsideAsyncFunctionMain ? " main" : "")}{(p.IsInsideAsyncFunctionMoveNext ? " movenext" : "")}";

    private static IStackFrameProperties Properties(CorDebuggee debuggee, IStackFrame<ICorDebugFrame> frame) =>
      debuggee.Components.Resolve<CorStackFramePropertiesProvider>().GetFrameProperties(frame, FramePropertiesCalculationOptions.Default);

    /// <summary>
    /// Starting at the target's type, this steps to the base type up to eight times until a type
    /// declares the field; for example, a field declared on Task and read from a derived task type
    /// is found one step up. If no type declares it, the type becomes null and the final lookup
    /// throws.
    /// </summary>
    private static object Field(object target, string name) =>
      Enumerable.Range(0, 8).Aggregate(target.GetType(), (type, _) => type?.GetField(name, All) == null ? type?.BaseType : type).GetField(name, All).GetValue(target);

    [Fact]
    public void FrameOfGenericMethod()
    {
      var debuggee = ourDebuggee.Value;
      var type = debuggee.Assembly.GetType("Target.Box`1").MakeGenericType(typeof(string));
      var frame = debuggee.Enter(type.GetMethod("Pick").MakeGenericMethod(typeof(int)), 2, Activator.CreateInstance(type), new object[] {"a", 1});
      Assert.Equal("Pick<int> Target.Box<string> Target Frames.dll Worker.cs:10 Managed User Managed", Describe(Properties(debuggee, frame)));
    }

    [Fact]
    public void FramesOfStateMachinesHiddenAndNativeCode()
    {
      var debuggee = ourDebuggee.Value;
      var box = debuggee.Assembly.GetType("Target.Box`1").MakeGenericType(typeof(string));
      // Middle is generic, so its state machine is generic too and is closed with string.
      var middle = debuggee.Assembly.GetType("Target.Chain").GetNestedTypes(All).Single(type => type.Name.StartsWith("<Middle>")).MakeGenericType(typeof(string));
      // Calling an iterator method only creates the iterator object, whose MoveNext is entered
      // below.
      var count = box.GetMethod("Count").Invoke(Activator.CreateInstance(box), null);
      // The async state machine's MoveNext is reported under the async method's name with the main
      // flag; the iterator's MoveNext keeps its own name and has no source line; the
      // DebuggerHidden method is External and marked hidden.
      Assert.Equal("Middle<string> Target.Chain Target Frames.dll Worker.cs:35 Managed User Managed main",
        Describe(Properties(debuggee, debuggee.Enter(middle.GetMethod("MoveNext", All), 26, Activator.CreateInstance(middle), new object[0]))));
      Assert.Equal("MoveNext Target.Box.<Count>d__1<string> Target Frames.dll :0 Managed External Managed",
        Describe(Properties(debuggee, debuggee.Enter(count.GetType().GetMethod("MoveNext", All), 0, count, new object[0]))));
      Assert.Equal("Hidden Target.Box<string> Target Frames.dll Worker.cs:20 Managed External Managed hidden",
        Describe(Properties(debuggee, debuggee.Enter(box.GetMethod("Hidden"), 0, null, new object[0]))));
      // The offset given to the native frame comes back in its properties.
      var native = debuggee.Frame(debuggee.Thread.EnterNative(0x1234), 0);
      Assert.Equal("[Native frame]    :0 Native External Other", Describe(Properties(debuggee, native)));
      Assert.Equal((uint) 0x1234, Properties(debuggee, native).Offset);
#pragma warning disable CS0612
      // An evaluation context made on a native frame uses the managed caller below it; the warning
      // about the obsolete member is silenced only around this line.
      Assert.Same(native.CallerFrame, ((Mono.Debugging.Win32.CorEvaluationContext) native.CreateEvaluationContext(debuggee.Session.EvaluationOptions)).StackFrame);
#pragma warning restore CS0612
    }

    [Theory]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_M2U, "[Managed to Native Transition]")]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_U2M, "[Native to Managed Transition]")]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_LIGHTWEIGHT_FUNCTION, "[Lightweight Method Call]")]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_APPDOMAIN_TRANSITION, "[Application Domain Transition]")]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_FUNC_EVAL, "[Function Evaluation]")]
    [InlineData(CorDebugInternalFrameType.STUBFRAME_NONE, "[Unknown]")]
    public void LabelOfInternalFrame(CorDebugInternalFrameType stub, string label)
    {
      var debuggee = ourDebuggee.Value;
      // Each internal stub frame type gets its own bracketed label, and STUBFRAME_NONE gets
      // [Unknown].
      Assert.Equal(label, Properties(debuggee, debuggee.Frame(debuggee.Thread.EnterNative(0, stub), 0)).Name);
    }

    /// <summary>
    /// The chain runs Outer, Middle and Inner, which waits on the chain's source; the result is Inner's state machine. Under a
    /// synchronization context, each await continues through the context rather than in the awaiting state machine's box.
    /// </summary>
    private static object StartChain(CorDebuggee debuggee, SynchronizationContext context, Action<Task<int>> onStarted)
    {
      var chain = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Chain"));
      var outer = SynchronizationContext.Current;
      // The context is set only around the call to Outer, so that the chain's awaits capture it,
      // and the caller's context is restored even if Outer throws.
      SynchronizationContext.SetSynchronizationContext(context);
      try
      {
        onStarted((Task<int>) chain.GetType().GetMethod("Outer").Invoke(chain, null));
      }
      finally
      {
        SynchronizationContext.SetSynchronizationContext(outer);
      }
      // Inner awaits the source's task, so that task's continuation leads to Inner's state
      // machine: either directly as a box that has a StateMachine field, or, when a context was
      // captured, as a continuation whose action targets the box.
      var continuation = Field(((TaskCompletionSource<int>) Field(chain, "Source")).Task, "m_continuationObject");
      return Field(continuation.GetType().Name.Contains("Continuation") ? ((Delegate) Field(continuation, "m_action")).Target : continuation, "StateMachine");
    }

    /// <summary>
    /// An empty subclass is needed because awaits do not capture a context whose type is exactly
    /// SynchronizationContext.
    /// </summary>
    private class Context : SynchronizationContext
    {
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AsyncFramesOfChain(bool underContext)
    {
      var debuggee = ourDebuggee.Value;
      Task<int> outer = null;
      var inner = StartChain(debuggee, underContext ? new Context() : null, task => outer = task);
      var moveNext = debuggee.Enter(inner.GetType().GetMethod("MoveNext", All), 15, inner, new object[0]);
      Assert.Equal("Inner Target.Chain Target Frames.dll Worker.cs:42 Managed User Managed main", Describe(Properties(debuggee, moveNext)));
      // Starting from Inner's frame at index 0, the provider follows the continuations to the
      // awaiting methods and gives Middle and then Outer, at indices 1 and 2.
      var asyncFrames = debuggee.Components.Resolve<CorAsyncFramesProvider>().GetAsyncFrames(moveNext);
      var properties = debuggee.Components.Resolve<CorAsyncFramePropertiesProvider>();
      Assert.Equal(new[] {"Middle<string> Target.Chain Target Frames.dll Worker.cs:36  User Unknown", "Outer Target.Chain Target Frames.dll Worker.cs:29  User Unknown"},
        asyncFrames.Select(frame => Describe(properties.GetFrameProperties(frame, FramePropertiesCalculationOptions.Default))));
      Assert.Equal(new[] {1, 2}, asyncFrames.Select(frame => frame.Index));
      ((TaskCompletionSource<int>) Field(Field(inner, "<>4__this"), "Source")).SetResult(41);
      // The result is checked only without a context; with one, the continuations go through the
      // context instead of running inline here.
      if (!underContext)
        Assert.Equal(42, outer.Result);
    }

    [Fact]
    public void AsyncFramesOfAModuleWithoutSymbolsHaveNoSourceLocation()
    {
      using var debuggee = new CorDebuggee(Source, "FramesWithoutSymbols");
      // Without the PDB the module has no symbols, so the async frames lose their name, type,
      // namespace and line and keep only the module name.
      System.IO.File.Delete(System.IO.Path.ChangeExtension(debuggee.Dll, ".pdb"));
      var inner = StartChain(debuggee, null, _ => { });
      var moveNext = debuggee.Enter(inner.GetType().GetMethod("MoveNext", All), 15, inner, new object[0]);
      var properties = debuggee.Components.Resolve<CorAsyncFramePropertiesProvider>();
      Assert.Equal(new[] {"   FramesWithoutSymbols.dll :0  User Unknown", "   FramesWithoutSymbols.dll :0  User Unknown"},
        debuggee.Components.Resolve<CorAsyncFramesProvider>().GetAsyncFrames(moveNext).Select(frame => Describe(properties.GetFrameProperties(frame, FramePropertiesCalculationOptions.Default))));
    }

    [Fact]
    public void NoAsyncFramesOutsideAsyncMoveNext()
    {
      var debuggee = ourDebuggee.Value;
      var box = debuggee.Assembly.GetType("Target.Box`1").MakeGenericType(typeof(string));
      var count = box.GetMethod("Count").Invoke(Activator.CreateInstance(box), null);
      var provider = debuggee.Components.Resolve<CorAsyncFramesProvider>();
      // Neither a plain method nor an iterator's MoveNext is an async MoveNext, so both give no
      // async frames.
      Assert.Empty(provider.GetAsyncFrames(debuggee.Enter(box.GetMethod("Pick").MakeGenericMethod(typeof(int)), 2, Activator.CreateInstance(box), new object[] {"a", 1})));
      Assert.Empty(provider.GetAsyncFrames(debuggee.Enter(count.GetType().GetMethod("MoveNext", All), 0, count, new object[0])));
    }
  }
}
