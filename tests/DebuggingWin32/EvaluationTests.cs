/*
 * Xunit tests of the same evaluation features against a debuggee run under the Win32 CorDebug back
 * end. CorDebuggee compiles the source, Enter stops in a method and returns a frame, and Evaluate
 * compiles and runs an expression in that frame. Read turns a result ICorValue into a host value,
 * copying a string's text through a pinned buffer and reading primitives directly. Beyond the Mono
 * set, the facts cover static fields with initializers, widening conversions, delegates over
 * instance methods, and ref arguments to struct fields. They also cover running a class
 * constructor only once and a null array receiver.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.TypeSystem;
using Xunit;

namespace Tests.DebuggingWin32
{
  /// <summary>
  /// Xunit does not run tests of the same named collection in parallel with each other.
  /// </summary>
  [Collection(nameof(CorDebuggee))]
  public class EvaluationTests
  {
    private const string Source = @"namespace Target
{
  public class Shape
  {
    public static int Created = Init();
    public int Size = 3;
    public string Name { get; set; } = ""box"";
    public int Area(int scale) => Size * Size * scale;
    public static T Echo<T>(T value) => value;
    private static int Init() => 11;
    public static int Bump(ref Point point) => point.X += 5;
  }

  public struct Point
  {
    public int X;
  }

  public class Worker
  {
    private int myCount = 5;
    public int Count => myCount * 2;
    public Point Spot;
    public bool Ready;

    public int Compute(int a, int b, Shape shape, int[] items, object boxed, int? maybe)
    {
      var local = a * 10;
      return local + b;
    }
  }
}
";

    internal static object Read(ICorValue value)
    {
      // The value is unwrapped before the switch. A string is read only when GetLength returns 0
      // (S_OK), and gives null otherwise; other kinds are returned as the unwrapped value.
      var real = value.Value.Unwrap();
      return real switch
      {
        ICorDebugStringValue text => text.GetLength(out var length) == 0 ? ReadString(text, length) : null,
        ICorDebugGenericValue primitive => primitive.GetValue(),
        _ => real
      };
    }

    private static unsafe string ReadString(ICorDebugStringValue text, uint length)
    {
      // fixed pins the buffer so its pointer stays valid while GetString writes length chars into
      // it; the returned count is ignored.
      var buffer = new char[length];
      fixed (char* chars = buffer)
        text.GetString(length, out _, (IntPtr) chars);
      return new string(buffer);
    }

    [Fact]
    public void ExpressionsOverTheFramesArgumentsLocalsThisAndStaticsRunInTheDebuggee()
    {
      using var debuggee = new CorDebuggee(Source, "CorEvaluated");
      var worker = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker"));
      var shape = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Shape"));
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 0, worker, new object[] {4, 7, shape, new[] {10, 20, 30}, 41, 8}, 40);

      // Captures the frame, asserts that no error came back, and reads the value into a host
      // object.
      object Evaluate(string expression)
      {
        var (value, error) = debuggee.Evaluate(frame, expression);
        Assert.Null(error);
        return Read(value);
      }

      Assert.Equal(48, Evaluate("local + a * 2"));
      Assert.Equal(15, Evaluate("myCount + Count"));
      Assert.Equal(18, Evaluate("shape.Area(2)"));
      Assert.Equal("box!", Evaluate("shape.Name + \"!\""));
      Assert.Equal(20, Evaluate("items[1]"));
      Assert.Equal(42, Evaluate("(int) boxed + 1"));
      Assert.Equal("x", Evaluate("Shape.Echo<string>(\"x\")"));
      Assert.Equal(8, Evaluate("maybe.HasValue ? maybe.Value : -1"));
      // The static initializer sets Created from Init to 11, so the sum is 12.
      Assert.Equal(12, Evaluate("Shape.Created + 1"));
      // The cast to long makes the result a boxed long, so it equals 7L and not 7.
      Assert.Equal(7L, Evaluate("(long) b"));
      // The delegate is bound to shape, so invoking it with a = 4 gives 3 * 3 * 4 = 36.
      Assert.Equal(36, Evaluate("new System.Func<int, int>(shape.Area)(a)"));
      Assert.Equal(2, Evaluate("new System.Collections.Generic.List<int> {a, b}.Count"));
      // Spot.X starts at 0, and Bump adds 5 through the reference to the field and returns 5.
      Assert.Equal(5, Evaluate("Shape.Bump(ref Spot)"));
    }

    [Fact]
    public void ABoolThatTheStackHoldsAsAnIntTakesTheTypeOfTheElementFieldOrReceiver()
    {
      using var debuggee = new CorDebuggee(Source, "CorNarrowed");
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 0, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, null, null, null}, 40);

      // Each value holds true only if the interpreter's int result of the comparison becomes a
      // bool in the array element, the field and the ToString receiver.
      Assert.Equal(true, Read(debuggee.Evaluate(frame, "new bool[] {a < b}[0]").Value));
      Assert.Equal(true, Read(debuggee.Evaluate(frame, "Ready = a < b").Value));
      Assert.Equal("True", Read(debuggee.Evaluate(frame, "(a < b).ToString()").Value));
    }

    [Fact]
    public void ALambdaCapturingTheFramesVariablesAndAnAnonymousTypeAreMadeInTheDebuggee()
    {
      using var debuggee = new CorDebuggee(Source, "CorLambdas");
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 0, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, new[] {10, 20, 30}, null, null}, 15);

      Assert.Equal(2, Read(debuggee.Evaluate(frame, "System.Linq.Enumerable.Count(items, x => x > local + a)").Value));
      Assert.Equal(7, Read(debuggee.Evaluate(frame, "new { a, b }.b").Value));
    }

    [Fact]
    public void TheClassConstructorOfATypeNotTouchedYetIsRunOnce()
    {
      // Log.Entries records each run of Late's static constructor, so the number of runs can be
      // counted afterwards.
      const string late = "public static class Log { public static System.Collections.Generic.List<string> Entries = new System.Collections.Generic.List<string>(); }\n" +
                          "public class Late { public static int Value; static Late() { Value = 99; Log.Entries.Add(\"Late.cctor\"); } public static void Stop() { } }";
      using var debuggee = new CorDebuggee(late, "CorLate");
      // Stop is static and takes no arguments, so there is no receiver and the argument array is
      // empty.
      var frame = debuggee.Enter(debuggee.Method("Late", "Stop"), 0, null, new object[0]);
      var universe = (CorTypeUniverse) debuggee.Session.TypeUniverse;
      // Late is found by its assembly-qualified name from the frame and then reified for the
      // current app domain's id.
      var type = universe.GetReifiedType((ulong) AppDomain.CurrentDomain.Id,
        universe.GetTypeByAssemblyQualifiedName(frame, (JetBrains.Metadata.Reader.API.IMetadataClassType) JetBrains.Metadata.Reader.API.TypeNamesUtil.ParseTypeName("Late, CorLate")));
      // The class initializer is requested twice in a row.
      universe.RunClassInitializer(type, frame, debuggee.Session.EvaluationOptions);
      universe.RunClassInitializer(type, frame, debuggee.Session.EvaluationOptions);
      // Exactly one entry proves that the second request did not run the constructor again.
      Assert.Equal(new[] {"Late.cctor"}, (System.Collections.Generic.List<string>) debuggee.Assembly.GetType("Log").GetField("Entries").GetValue(null));
    }
  
    [Fact]
    public void ACompileErrorAndAnExceptionOfTheDebuggeeAreTheResult()
    {
      using var debuggee = new CorDebuggee(Source, "CorFailing");
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 0, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, null, null, null}, 40);

      // As with the Mono back end, a compile error is returned as the result's error, not thrown.
      Assert.Contains("nosuch", debuggee.Evaluate(frame, "nosuch + 1").Error.ErrorMessage);
      var divided = Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate(frame, "a / (b - b)"));
      Assert.IsType<DivideByZeroException>(divided.Exception);
      var thrown = Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate(frame, "shape.Area(1)"));
      Assert.IsType<NullReferenceException>(thrown.Exception);
      // items is null here, so reading Length raises NullReferenceException as an expected
      // exception.
      var called = Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate(frame, "items.Length"));
      Assert.IsType<NullReferenceException>(called.Exception);
    }
  }
}
