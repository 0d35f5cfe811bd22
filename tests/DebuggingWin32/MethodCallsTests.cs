/*
 * Runs each kind of CorCall against a Shape passed into a debuggee frame, checking the call's
 * Description text and the value its Invoke returns. Arguments are made as debuggee values through
 * fresh evals, functions and classes are found by metadata token in the frame's module, and Read
 * turns each result into something comparable. Afterwards it checks the static constructor counter
 * and that an exception thrown inside the debuggee comes back as an EvaluatorException.
 */
using System;
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CorMethodCalls;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class MethodCallsTests
  {
    private const string Source = @"namespace Target
{
  public class Shape
  {
    public static int Created;
    static Shape() { Created++; }
    public int Size = 3;
    public Shape() { }
    public Shape(int size) { Size = size; }
    public int Area(int scale) => Size * Size * scale;
    public int Divide(int by) => Size / by;
    public static void Hold(Shape shape) { }
  }

  public class Box<T>
  {
    public T Item;
  }
}
";

    [Fact]
    public void EachCallRunsThroughTheEvaluatorAndTellsWhatItRan()
    {
      using var debuggee = new CorDebuggee(Source, "CorCalls");
      var shapeType = debuggee.Assembly.GetType("Target.Shape");
      var shape = Activator.CreateInstance(shapeType);
      var frame = debuggee.Enter(debuggee.Method("Target.Shape", "Hold"), 0, null, new[] {shape});
      var session = debuggee.Session;
      var module = frame.Frame.GetFunction().GetModule();
      var thread = session.GetThread(debuggee.Thread);
      var options = session.EvaluationOptions;
      // Each integer argument is created in the debuggee by its own eval, so the calls receive
      // debuggee values rather than host ints.
      ICorDebugValue Int(int value)
      {
        var eval = debuggee.Thread.CreateEval();
        eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null, out var created);
        ((ICorDebugGenericValue) created).SetValue(value);
        return created;
      }
      // The tokens of the host-loaded assembly are used in the frame's module, since both come
      // from the same compiled target.
      ICorDebugFunction Function(System.Reflection.MethodBase method) => module.GetFunctionFromToken((uint) method.MetadataToken);
      module.GetClassFromToken((uint) shapeType.MetadataToken, out var shapeClass);
      module.GetClassFromToken((uint) debuggee.Assembly.GetType("Target.Box`1").MetadataToken, out var boxClass);
      ((ICorDebugILFrame) frame.Frame).GetArgument(0, out var shapeValue);

      var sizeToken = (uint) shapeType.GetField("Size").MetadataToken;
      // Arrays become "type of count", strings are read as text, any object is read as a Shape
      // through its Size field, primitives become their value, and anything else becomes its
      // element type, which is how the void result of the type initializer is compared.
      object Read(ICorDebugValue value) => value.Unwrap() switch
      {
        ICorDebugArrayValue array => array.GetCount(out var count) == 0 ? $"{session.GetTypeName(array.GetExactType())} of {count}" : null,
        ICorDebugStringValue text => EvaluationTests.Read(SimpleCorValue.Create(text)),
        ICorDebugObjectValue target => target.GetFieldValue(shapeClass, sizeToken, out var size) == 0 ? ((ICorDebugGenericValue) size).GetValue() : null,
        ICorDebugGenericValue primitive => primitive.GetValue(),
        var other => other.Type()
      };
      // Shape as a closed class type with no type arguments, then Box<Shape> built from it to
      // serve as an array element type.
      shapeClass.GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new ICorDebugType[0], out var shapeCorType);
      boxClass.GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, new[] {shapeCorType}, out var boxOfShape);

      // The Shape comes from the default constructor with Size 3, so Area(2) gives 3 * 3 * 2 = 18.
      // The int constructor sets Size to 5. An object made without a constructor skips the field
      // initializer and reads 0.
      var calls = new List<(CorCall Call, object Expected, string Description)>
      {
        (new CorParameterizedMethodCall(session, Function(shapeType.GetMethod("Area")), new ICorDebugType[0], new[] {shapeValue, Int(2)}, thread, options, debuggee.Thread.CreateEval()),
          18, "instance method Target.Shape::Area(System.Int32) with actual parameters Target.Shape, System.Int32"),
        (new CorParameterizedConstructorMethodCall(session, Function(shapeType.GetConstructor(new[] {typeof(int)})), new ICorDebugType[0], new[] {Int(5)}, thread, options, debuggee.Thread.CreateEval()),
          5, "instance method Target.Shape::.ctor(System.Int32) with actual parameters System.Int32"),
        (new CorStaticConstructorCall(session, Function(shapeType.TypeInitializer), new ICorDebugType[0], thread, options, debuggee.Thread.CreateEval()),
          CorElementType.ELEMENT_TYPE_VOID, "static method Target.Shape::.cctor() with actual parameters "),
        (new CorNewObjectNoConstructorCall(session, shapeClass, new ICorDebugType[0], thread, options, debuggee.Thread.CreateEval()), 0, "default constructor Target.Shape::.ctor()"),
        (new CorNewArrayCall(session, CorElementType.ELEMENT_TYPE_I4, null, 3, thread, options, debuggee.Thread.CreateEval()), "System.Int32[] of 3",
          "NewArray size: 3, myCorElemClass: null, elemType: ELEMENT_TYPE_I4"),
        (new CorNewParametrizedArrayCall(session, boxOfShape, 2, thread, options, debuggee.Thread.CreateEval()), "Target.Box`1[Target.Shape][] of 2",
          "NewParametrizedArray size: 2, myElemType:Target.Box`1[Target.Shape]"),
        (new CorNewStringCall(session, "hi", thread, options, debuggee.Thread.CreateEval()), "hi", "NewString hi")
      };
      foreach (var (call, expected, description) in calls)
      {
        Assert.Equal(description, call.Description);
        Assert.Equal(expected, Read(call.Invoke()));
      }
      // Although the list above also calls the type initializer, the counter read through
      // reflection is expected to be 1.
      Assert.Equal(1, shapeType.GetField("Created").GetValue(null));
      // Size 3 divided by 0 throws inside the debuggee, and the message of the EvaluatorException
      // ends with the thrown type.
      var thrown = Assert.Throws<Mono.Debugging.Evaluation.EvaluatorException>(() =>
        new CorParameterizedMethodCall(session, Function(shapeType.GetMethod("Divide")), new ICorDebugType[0], new[] {shapeValue, Int(0)}, thread, options, debuggee.Thread.CreateEval()).Invoke());
      Assert.EndsWith("threw System.DivideByZeroException", thrown.Message);
    }
  }
}
