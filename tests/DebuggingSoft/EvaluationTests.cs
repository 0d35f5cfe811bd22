/*
 * Xunit tests that compile C# source into a Mono debuggee, stop it in a chosen method with a given
 * receiver and arguments, and evaluate expressions in that frame. The Evaluate helper asserts
 * there is no compile error and unwraps primitives and strings to host values, so asserts can
 * compare against literals. The facts cover reads of arguments, locals, this and fields, and
 * calls. They also cover boxing, nullables, arrays, lambdas, anonymous types, narrowing of
 * comparison results to bool and char, and how compile errors and debuggee exceptions surface.
 */
using System;
using Mono.Debugger.Soft;
using Mono.Debugging.Evaluation;
using Xunit;

namespace Tests.DebuggingSoft
{
  public class EvaluationTests
  {
    private const string Source = @"namespace Target
{
  public class Shape
  {
    public int Size = 3;
    public string Name { get; set; } = ""box"";
    public int Area(int scale) => Size * Size * scale;
    public static T Echo<T>(T value) => value;
  }

  public class Worker
  {
    private int myCount = 5;
    public int Count => myCount * 2;
    public bool Ready;
    public int[,] Grid = new int[2, 3];

    public int Compute(int a, int b, Shape shape, int[] items, object boxed, int? maybe)
    {
      var local = a * 10;
      return local + b;
    }
  }
}
";

    private static object Evaluate(Debuggee debuggee, string expression)
    {
      var (value, error) = debuggee.Evaluate(expression);
      Assert.Null(error);
      // Primitives become their raw values and strings their text; any other result is returned as
      // the mirror itself.
      return value switch
      {
        PrimitiveValue primitive => primitive.Value,
        StringMirror text => text.Value,
        _ => value
      };
    }

    [Fact]
    public void ExpressionsOverTheFramesArgumentsLocalsAndThisRunInTheDebuggee()
    {
      using var debuggee = new Debuggee(Source, "Evaluated");
      // Receivers and arguments are made by reflection from the types of the compiled assembly.
      var worker = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker"));
      var shape = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Shape"));
      // The arguments follow Compute(a, b, shape, items, boxed, maybe), so a = 4, b = 7, items =
      // {10, 20, 30}, boxed = 41 and maybe = 8.
      debuggee.Stop("Target.Worker", "Compute", worker, new object[] {4, 7, shape, new[] {10, 20, 30}, 41, 8}, 40);

      Assert.Equal(48, Evaluate(debuggee, "local + a * 2"));
      // The field myCount is 5 and the property Count doubles it to 10, giving 15.
      Assert.Equal(15, Evaluate(debuggee, "myCount + Count"));
      // Size is 3, so Area(2) is 3 * 3 * 2 = 18.
      Assert.Equal(18, Evaluate(debuggee, "shape.Area(2)"));
      Assert.Equal("box!", Evaluate(debuggee, "shape.Name + \"!\""));
      Assert.Equal(20, Evaluate(debuggee, "items[1]"));
      Assert.Equal(42, Evaluate(debuggee, "(int) boxed + 1"));
      Assert.Equal("x", Evaluate(debuggee, "Shape.Echo<string>(\"x\")"));
      Assert.Equal(8, Evaluate(debuggee, "maybe.HasValue ? maybe.Value : -1"));
      // maybe holds 8, so it ignores the default; a null int? falls back to 9.
      Assert.Equal((8, 9), (Evaluate(debuggee, "maybe.GetValueOrDefault(9)"), Evaluate(debuggee, "((int?) null).GetValueOrDefault(9)")));
      // The assignment yields 6 and the element is then read back as 6, giving 12.
      Assert.Equal(12, Evaluate(debuggee, "(Grid[1, 2] = 6) + Grid[1, 2]"));
      Assert.Equal(true, Evaluate(debuggee, "a < b && shape != null"));
      // Element 2 of the new array is 3, and 3 + a = 7.
      Assert.Equal(7, Evaluate(debuggee, "new[] {1, 2, 3, 4}[2] + a"));
      Assert.Equal(2, Evaluate(debuggee, "new System.Collections.Generic.List<int> {a, b}.Count"));
    }

    [Fact]
    public void ABoolOrCharThatTheStackHoldsAsAnIntTakesTheTypeOfTheParameterBoxElementFieldOrReceiver()
    {
      using var debuggee = new Debuggee(Source, "Narrowed");
      // Arguments these facts do not use are passed as null.
      debuggee.Stop("Target.Worker", "Compute", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Shape")), null, null, null}, 40);

      // A char literal reaches IndexOf as a char; 'o' is at index 1 in "box".
      Assert.Equal(1, Evaluate(debuggee, "shape.Name.IndexOf('o')"));
      // With 4 < 7, the comparison must be boxed as a bool to print as True.
      Assert.Equal("True", Evaluate(debuggee, "string.Format(\"{0}\", a < b)"));
      Assert.Equal(true, Evaluate(debuggee, "new bool[] {a < b}[0]"));
      Assert.Equal(true, Evaluate(debuggee, "Ready = a < b"));
      Assert.Equal("True", Evaluate(debuggee, "(a < b).ToString()"));
      // An enum receiver prints its name rather than its number.
      Assert.Equal("Monday", Evaluate(debuggee, "System.DayOfWeek.Monday.ToString()"));
    }

    [Fact]
    public void ALambdaCapturingTheFramesVariablesAndAnAnonymousTypeAreMadeInTheDebuggee()
    {
      using var debuggee = new Debuggee(Source, "Lambdas");
      debuggee.Stop("Target.Worker", "Compute", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, new[] {10, 20, 30}, null, null}, 15);

      Assert.Equal(2, Evaluate(debuggee, "System.Linq.Enumerable.Count(items, x => x > local + a)"));
      // The anonymous type is built in the debuggee, and its b reads 7.
      Assert.Equal(7, Evaluate(debuggee, "new { a, b }.b"));
    }

    [Fact]
    public void ACompileErrorAndAnExceptionOfTheDebuggeeAreTheResult()
    {
      using var debuggee = new Debuggee(Source, "Failing");
      debuggee.Stop("Target.Worker", "Compute", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, null, null, null}, 40);

      // A compile error comes back as the result's error and is not thrown.
      Assert.Contains("nosuch", debuggee.Evaluate("nosuch + 1").Error.ErrorMessage);
      // b - b is 0, so the division throws DivideByZeroException, surfaced as an expected
      // interpreter exception.
      var divided = Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate("a / (b - b)"));
      Assert.IsType<DivideByZeroException>(divided.Exception);
      // shape is null here, so calling Area raises NullReferenceException.
      var thrown = Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate("shape.Area(1)"));
      Assert.IsType<NullReferenceException>(thrown.Exception);
    }

    [Fact]
    public void AnIndexOutOfRangeIsTheDebuggeesException()
    {
      using var debuggee = new Debuggee(Source, "OutOfRange");
      debuggee.Stop("Target.Worker", "Compute", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker")), new object[] {4, 7, null, new[] {10, 20, 30}, null, null}, 40);

      // items has three elements, so index 5 is out of range and yields the debuggee's
      // IndexOutOfRangeException.
      Assert.IsType<IndexOutOfRangeException>(Assert.Throws<ExpectedInterpreterException>(() => debuggee.Evaluate("items[5]")).Exception);
    }

    [Fact]
    public void TheMethodsUsingsAreInScope()
    {
      // The source imports System.Text, and Run takes a = 5.
      using var debuggee = new Debuggee("using System.Text;\nnamespace Target { public class Imported { public int Run(int a) => new StringBuilder().Append(a).Length; } }", "Imported");
      debuggee.Stop("Target.Imported", "Run", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Imported")), new object[] {5});

      // StringBuilder resolves unqualified through the method's using, and "x" followed by 5 gives
      // "x5".
      Assert.Equal("x5", Evaluate(debuggee, "new StringBuilder(\"x\").Append(a).ToString()"));
    }
  }
}
