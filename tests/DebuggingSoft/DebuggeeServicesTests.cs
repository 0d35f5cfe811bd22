/*
 * Exercises services resolved from a soft debugger session's container against a small target
 * assembly compiled from Source. Each test starts a Debuggee stopped in Holder.Stop with a fresh
 * Holder as this, under its own assembly name. It then resolves one service and checks values
 * through Show, which wraps a Value in a simple value reference and renders its default
 * presentation. The services covered are value creation, type objects for generic member types,
 * enum conversion and method calls. Also covered are exception info built from a debuggee
 * exception, evaluation of DebuggerDisplay holes, GC handle bookkeeping, and the heap view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Autofac;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugger.Soft;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.HotReload;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft;
using Mono.Debugging.Soft.Evaluation.NewGen;
using Mono.Debugging.Soft.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft.Evaluation.TreeVisitor;
using Mono.Debugging.Soft.HeapView;
using Mono.Debugging.Soft.Values;
using TypeSystem.KnownTypes.Predefined;
using Xunit;

namespace Tests.DebuggingSoft
{
  public class DebuggeeServicesTests
  {
    /// <summary>
    /// Shape has Size 3, so its display holes give "box" and 6, and Area(2) gives 3*3*2 = 18.
    /// Failure builds an AggregateException with two inner exceptions without throwing it, so it
    /// has no stack trace.
    /// </summary>
    private const string Source = @"using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace Services
{
  public enum Color { Red = 1, Green = 2 }

  [DebuggerDisplay(""{Name}: {Size * 2} units"")]
  public class Shape
  {
    public int Size = 3;
    public string Name => ""box"";
    public int Area(int scale) => Size * Size * scale;
  }

  public class Box<T>
  {
    public T[,] Grid;
    public List<T>[] Lists;
  }

  public class Holder
  {
    public static Exception Failure() => new AggregateException(""all"", new InvalidOperationException(""first""), new ArgumentException(""second""));
    public void Stop() { }
  }
}
";

    /// <summary>
    /// The name becomes the compiled assembly's name. The first test relies on this in
    /// "Services.Color, Made".
    /// </summary>
    private static Debuggee Start(string name)
    {
      var debuggee = new Debuggee(Source, name);
      return debuggee.Stop("Services.Holder", "Stop", Activator.CreateInstance(debuggee.Assembly.GetType("Services.Holder")), new object[0]);
    }

    private static IValueFetchOptions Options => PresentationOptions.Default;

    /// <summary>
    /// Wraps the value in a reference on the stopped frame and returns its presentation text with
    /// default options.
    /// </summary>
    private static string Show(Debuggee debuggee, Value value)
    {
      var services = debuggee.Session.Components.Resolve<IValueServicesFacade<Value>>();
      return new SimpleValueReference<Value>(value, debuggee.Frame, services.RoleFactory).ToValue(services).GetValuePresentation(PresentationOptions.Default).ToString();
    }

    /// <summary>
    /// Looks up a type in the module's metadata by qualified name and converts it to the lite form
    /// that the lite services take.
    /// </summary>
    private static IMetadataTypeLite Lite(Debuggee debuggee, string name) => JetMetadataToLite.ToLite(debuggee.Module.MetadataAssembly.Internals.GetTypeFromQualifiedName(name, false));

    [Fact]
    public void HostValuesTypesAndKnownTypesBecomeValuesOfTheDebuggee()
    {
      using var debuggee = Start("Made");
      var factory = debuggee.Session.Components.Resolve<IValueFactory<Value>>();
      var roles = debuggee.Session.Components.Resolve<IValueRoleFactory<Value>>();
      // The quotes are trimmed from the string's expected text, so a string is expected to show as
      // text without quotes. The decimal 1.5m shows as 1.5, and null as null.
      Assert.Equal(new[] {"5", "\"text\"", "1.5", "null"}.Select(text => text.Trim('"')),
        new object[] {5, "text", 1.5m, null}.Select(host => Show(debuggee, factory.CreateSimple(debuggee.Frame, Options, host))));
      // A DateTime is not among the host values CreateSimple accepts, so it throws
      // ArgumentException.
      Assert.Throws<ArgumentException>(() => factory.CreateSimple(debuggee.Frame, Options, DateTime.Now));
      // The metadata int type is taken from the declared type of Shape.Size.
      var intType = ((IMetadataClassType) debuggee.Module.MetadataAssembly.Internals.GetTypeFromQualifiedName("Services.Shape", false)).Type.GetFields().Single(field => field.Name == "Size").Type;
      // Builds a two-element int array in the debuggee. Element 1 must read back as 8.
      var array = (ArrayMirror) factory.CreateArray(debuggee.Frame, Options, roles, JetMetadataToLite.ToLite(intType), new PrimitiveValue(7, debuggee.Domain), new PrimitiveValue(8, debuggee.Domain));
      Assert.Equal((2, 8), (array.Length, ((PrimitiveValue) array[1]).Value));

      var helper = debuggee.Session.Components.Resolve<IDebuggingHelper<Value>>();
      var box = (IMetadataClassType) debuggee.Module.MetadataAssembly.Internals.GetTypeFromQualifiedName("Services.Box`1", false);
      // Maps the T of Box<T> to int, so the field types below are resolved with int in place of T.
      var substitution = new Dictionary<IMetadataTypeParameter, IMetadataType> {[box.Type.TypeParameters[0]] = intType};
      // Grid is T[,], so with T = int its type object shows as System.Int32[,]. Lists, List<T>[],
      // shows in the generic backtick form.
      Assert.Equal("System.Int32[,]", Show(debuggee, helper.GetTypeObject(box.Type.GetFields().Single(field => field.Name == "Grid").Type, substitution, debuggee.Frame)));
      Assert.Equal("System.Collections.Generic.List`1[System.Int32][]", Show(debuggee, helper.GetTypeObject(box.Type.GetFields().Single(field => field.Name == "Lists").Type, substitution, debuggee.Frame)));

      // The frame's domain is asked for the enum type by its assembly-qualified name, which uses
      // the "Made" name given to Start.
      var types = debuggee.Session.Components.Resolve<SoftTypeUniverse>().GetDomainKnownTypes(debuggee.Frame);
      var color = types.GetReifiedType("Services.Color, Made");
      var enums = new SystemEnumType<Value>(types);
      // ToObject accepts both the number 2, which gives Green, and the name "Red". Invoke runs
      // each conversion in the stopped frame.
      Assert.Equal(("Green", "Red"), (Show(debuggee, enums.ToObject(color, 2).Invoke(debuggee.Frame, Options)), Show(debuggee, enums.ToObject(color, "Red").Invoke(debuggee.Frame, Options))));

      var shape = Lite(debuggee, "Services.Shape");
      var shapeObject = debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Services.Shape")));
      // Calls Shape.Area on a fresh Shape with scale 2. Since Size is 3, the result is 3*3*2 = 18.
      var area = debuggee.Session.Components.Resolve<IMetadataLiteInvocator<Value>>().CallMethod(debuggee.Frame, Options, shape, shape.GetMethods().Single(method => method.Name == "Area"),
        shapeObject, new PrimitiveValue(2, debuggee.Domain));
      Assert.Equal(18, ((PrimitiveValue) area).Value);
    }

    [Fact]
    public void AnExceptionOfTheDebuggeeGivesItsMessageStackTraceAndInnerExceptions()
    {
      using var debuggee = Start("Thrown");
      // Holder.Failure() is evaluated in the stopped frame. Its error part is discarded because
      // this call is expected to compile.
      var (failure, _) = debuggee.Evaluate("Holder.Failure()");
      var roles = debuggee.Session.Components.Resolve<IValueRoleFactory<Value>>();
      var exception = new ExceptionInfo(new SimpleValueReference<Value>(failure, debuggee.Frame, roles), Options);

      // StartsWith is used since the message may carry more text after "all".
      Assert.StartsWith("all", exception.Message);
      Assert.Equal("System.AggregateException", exception.Type.FullName);
      // InnerException is the first of the inner exceptions. That inner exception has neither an
      // inner exception nor a list of its own.
      Assert.Equal("first", exception.InnerException.Message);
      Assert.Equal(new[] {"first", "second"}, exception.InnerExceptions.Select(inner => inner.Message));
      Assert.Empty(exception.InnerException.InnerExceptions);
      Assert.Null(exception.InnerException.InnerException);
      // The exception was created but never thrown, so its stack trace is the empty string.
      Assert.Equal(string.Empty, exception.StackTrace);
      // The rendering starts with the full type name, a colon and the message.
      Assert.StartsWith("System.AggregateException: all", exception.RenderToString());
    }

    [Fact]
    public void ADisplayStringsHolesAreEvaluatedOnTheObject()
    {
      using var debuggee = Start("Displayed");
      var shape = Lite(debuggee, "Services.Shape");
      // The format string of Shape's DebuggerDisplay attribute, "{Name}: {Size * 2} units".
      var display = shape.GetKnownAttributes().OfType<DebuggerDisplayAttribute>().Single().Value;
      var target = debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Services.Shape")));
      var compiler = debuggee.Session.Components.Resolve<CSharpExpressionCompiler>();
      var executor = debuggee.Session.Components.Resolve<SoftILCodeExecutor>();
      // The holes are compiled in the context of the Shape type, found by its metadata token,
      // rather than of the stopped method.
      var type = new TypeInfoForCompilation(debuggee.Module, debuggee.Assembly.GetType("Services.Shape").MetadataToken);

      // Each {…} hole is compiled and executed on the Shape object, and the hole is replaced by
      // the result's presentation. {Name} becomes box and {Size * 2} becomes 6.
      var shown = Regex.Replace(display, "{([^}]*)}", hole =>
      {
        var compiled = (SuccessResult) compiler.CompileDisplayString(debuggee.Frame, type, hole.Groups[1].Value, debuggee.Session.Options.EvaluationOptions);
        var generated = MetadataLoader.Load(compiled.Assembly);
        var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
        using var bodies = generated.CreateImageBodyReader();
        // The target object is handed to the execution so that member names in the hole resolve on
        // that Shape.
        var data = new TypeExecutionData<Value>(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, target);
        return Show(debuggee, executor.ExecuteMethod(debuggee.Frame, data, debuggee.Session.Options.EvaluationOptions));
      });
      Assert.Equal("box: 6 units", shown);
    }

    [Fact]
    public void GcHandlesAreKeptOnePerIdReplacedAndFreedAndValuesGetNone()
    {
      using var debuggee = Start("Handles");
      var handles = debuggee.Session.Components.Resolve<SoftRuntimeHandlesManager>();
      var first = debuggee.Domain.Wrap(new object());

      // A second allocation under the same id also succeeds, replacing the first handle.
      Assert.True(handles.TryAllocWithId(debuggee.Frame, first, "kept"));
      Assert.True(handles.TryAllocWithId(debuggee.Frame, debuggee.Domain.Wrap(new object()), "kept"));
      // After one release the id is gone, so a second release fails.
      Assert.True(handles.TryReleaseById(debuggee.Frame, "kept"));
      Assert.False(handles.TryReleaseById(debuggee.Frame, "kept"));
      // Primitive values and null get no handle, and releasing an id that was never allocated
      // fails.
      Assert.False(handles.TryAllocWithId(debuggee.Frame, new PrimitiveValue(1, debuggee.Domain), "value"));
      Assert.False(handles.TryAllocWithId(debuggee.Frame, new PrimitiveValue(null, debuggee.Domain), "null"));
      Assert.False(handles.TryReleaseById(debuggee.Frame, "value"));
    }

    [Fact]
    public void TheSessionCreatesTheEvaluatorAndTheHeapViewThatSaysItIsNotSupported()
    {
      using var debuggee = Start("Created");
      // Resolving the evaluator checks that the container can construct it.
      Assert.NotNull(debuggee.Session.Components.Resolve<SoftNRefactoryExpressionEvaluator>());
      var heap = debuggee.Session.Components.Resolve<SoftHeapView>();
      Assert.False(heap.IsSupported);
      // ToList enumerates the result, so a throw during enumeration also satisfies the assertion.
      Assert.Throws<NotSupportedException>(() => heap.GetInstances("System.Object", 0, 1, default).ToList());
    }
  }
}
