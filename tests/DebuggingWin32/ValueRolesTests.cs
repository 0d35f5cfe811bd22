/*
 * Checks three layers of value handling in a debuggee frame. The role factory must give each kind
 * of value its role, including arrays, null references, primitives, structs, enums, strings,
 * objects and void. The evaluator's adapter and value factory must create values, decide
 * primitiveness, call static methods and work with runtime handles. The debugging helper must run
 * reflection inside the debuggee for types, methods, fields, GC handles, function pointers, loaded
 * assemblies and default by-ref places. Each test compiles the target under its own name, enters
 * one method with host-made arguments and works on that frame.
 */
using System;
using System.Linq;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using MetadataLite.Services;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Evaluation.NewGen;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class ValueRolesTests
  {
    private const string Source = @"namespace Target
{
  public enum Color { Red = 1, Blue = 7 }
  public struct Point { public int X; public int Y; }
  public class Shape
  {
    public string Name { get; set; } = ""box"";
    public static int Twice(int value) => value * 2;
  }

  public class Box<T>
  {
    public T Item;
    public U Pick<U>(T item, U other) => other;
  }

  public static class Holder
  {
    public static void Hold(int[,] grid, Shape missing, object boxed, Point point, Color color, string text, Shape shape) { }
  }
}
";

    [Fact]
    public void EachKindOfValueGetsItsRole()
    {
      using var debuggee = new CorDebuggee(Source, "CorRoles");
      // Looks up a type of the Target namespace in the host-loaded assembly.
      var type = (Func<string, Type>) (name => debuggee.Assembly.GetType("Target." + name));
      var point = Activator.CreateInstance(type("Point"));
      // Only Y is set, so the struct's fields read X = 0 and Y = 4.
      type("Point").GetField("Y").SetValue(point, 4);
      var frame = debuggee.Enter(debuggee.Method("Target.Holder", "Hold"), 0, null,
        new[] {new[,] {{1, 2, 3}, {4, 5, 6}}, null, 41, point, Enum.ToObject(type("Color"), 7), "roles", Activator.CreateInstance(type("Shape"))});
      var factory = debuggee.Components.Resolve<IValueRoleFactory<ICorValue>>();
      var options = debuggee.Session.EvaluationOptions;
      // Role wraps a raw value in a simple reference bound to the frame and takes its primary
      // role. Argument passes null to Role when GetArgument returns a nonzero HRESULT.
      IValueRole Role(ICorDebugValue value) => new SimpleValueReference<ICorValue>(SimpleCorValue.Create(value), frame, factory).GetPrimaryRole(options);
      IValueRole Argument(int index) => Role(((ICorDebugILFrame) frame.Frame).GetArgument(index, out var value) == 0 ? value : null);
      object Primitive(IValueReference reference) => ((IPrimitiveValueRole) reference.GetPrimaryRole(options)).GetPrimitive();

      var grid = (IArrayValueRole<ICorValue>) Argument(0);
      // The six elements of the 2 by 3 array are named by index pairs in row-major order.
      Assert.Equal(new[] {"[0, 0]", "[0, 1]", "[0, 2]", "[1, 0]", "[1, 1]", "[1, 2]"}, grid.GetElementReferences().Select(element => element.DefaultName));
      Assert.Equal(new object[] {1, 2, 3, 4, 5, 6}, grid.GetElementReferences().Select(Primitive));
      // The null Shape argument still gets a null reference role that knows its declared type.
      Assert.Equal("Target.Shape", Assert.IsType<NullReferenceRole<ICorValue>>(Argument(1)).Type.FullName);
      Assert.Equal(41, ((IPrimitiveValueRole) Argument(2)).GetPrimitive());
      var pointRole = (IObjectValueRole<ICorValue>) Argument(3);
      Assert.Equal(new object[] {0, 4}, pointRole.GetInstanceFieldReferences(_ => true).Select(Primitive));
      // A struct's base role has the type System.ValueType.
      Assert.Equal("System.ValueType", pointRole.Base.Type.FullName);
      Assert.Equal(7, ((IObjectValueRole<ICorValue>) Argument(4)).GetEnumValue(options));
      var text = (IStringValueRole) Argument(5);
      // GetSubstring(1, 2) of "roles" starts at index 1 and takes two characters: "ol".
      Assert.Equal((5, "roles", "ol"), (text.Length, text.GetString(), text.GetSubstring(1, 2)));
      var shape = (IObjectValueRole<ICorValue>) Argument(6);
      // Reading the property runs its getter, which returns the initializer's "box".
      Assert.Equal("box", ((IStringValueRole) shape.GetInstancePropertyReference("Name").GetPrimaryRole(options)).GetString());
      // Shape does not override ToString, so invoking it returns the type's full name.
      Assert.Equal("Target.Shape", ((IStringValueRole) shape.GetInstanceMethodInvocationReference(method => method.Name == "ToString").GetPrimaryRole(options)).GetString());
      Assert.IsType<VoidValueRole>(Role(ICorDebugVoidValue.Instance));
    }

    [Fact]
    public void TheEvaluatorsServicesMakeValuesAndCallStaticMethods()
    {
      using var debuggee = new CorDebuggee(Source, "CorServices");
      // Seven nulls for Hold's parameters; the frame is only used as a place to evaluate in.
      var frame = debuggee.Enter(debuggee.Method("Target.Holder", "Hold"), 0, null, new object[7]);
      var context = (CorEvaluationContext) ((Mono.Debugging.Backend.CallStacks.IStackFrameInternal) frame).CreateEvaluationContext(debuggee.Session.EvaluationOptions);
      var adaptor = debuggee.Session.Adapter;
      var factory = debuggee.Components.Resolve<IValueFactory<ICorValue>>();
      debuggee.Components.Resolve<CorNRefactoryExpressionEvaluator>();

      Assert.Equal(5, EvaluationTests.Read(adaptor.CreateValue(context, 5)));
      Assert.Equal("s", EvaluationTests.Read(adaptor.CreateValue(context, "s")));
      Assert.True(adaptor.IsPrimitive(context, adaptor.CreateValue(context, "s")));
      // A string is treated as primitive, but a null value is not.
      Assert.False(adaptor.IsPrimitive(context, adaptor.CreateValue(context, null)));
      Assert.Equal(1.25m, factory.CreateDecimal(frame, context.Options, 1.25m).Value.Unwrap().QIStrong<ICorDebugGenericValue>().GetValue());
      // The assembly-qualified name uses CorServices, the name this debuggee was compiled under.
      var shapeLite = debuggee.Session.TypeUniverse.GetTypeByAssemblyQualifiedName(frame, (JetBrains.Metadata.Reader.API.IMetadataClassType) JetBrains.Metadata.Reader.API.TypeNamesUtil.ParseTypeName("Target.Shape, CorServices"));
      var typedNull = new SimpleValueReference<ICorValue>(factory.CreateNullReference(frame, context.Options, shapeLite), frame, debuggee.Components.Resolve<IValueRoleFactory<ICorValue>>());
      Assert.Equal("Target.Shape", Assert.IsType<NullReferenceRole<ICorValue>>(typedNull.GetPrimaryRole(context.Options)).Type.FullName);
      // Argument 1 is a null Shape, and its exact type still gives the class for the static calls.
      var shapeType = ((ICorDebugILFrame) frame.Frame).GetArgument(1, out var missing) == 0 ? missing.GetExactType() : null;
      // Twice(6) run in the debuggee returns 12.
      Assert.Equal(12, EvaluationTests.Read(adaptor.InvokeStaticMethod(context, shapeType, "Twice", adaptor.CreateValue(context, 6)).Result));
      // Without an argument no Twice overload fits, and the MissingMethodException comes out when
      // the returned task is waited on.
      Assert.IsType<MissingMethodException>(Record.Exception(() => adaptor.InvokeStaticMethod(context, shapeType, "Twice").Wait()));
      var handles = debuggee.Components.Resolve<CorRuntimeHandlesManager>();
      Assert.False(handles.TryAllocWithId(frame, adaptor.CreateValue(context, "s").Value, "held"));
      Assert.False(handles.TryReleaseById(frame, "held"));
    }
  
    [Fact]
    public void TheDebuggingHelperRunsTheRuntimesReflectionInTheDebuggee()
    {
      using var debuggee = new CorDebuggee(Source, "CorHelper");
      // Box<int> with Pick<string>, entered on a host-made instance with the arguments 1 and "x".
      var box = debuggee.Assembly.GetType("Target.Box`1").MakeGenericType(typeof(int));
      var frame = debuggee.Enter(box.GetMethod("Pick").MakeGenericMethod(typeof(string)), 0, Activator.CreateInstance(box), new object[] {1, "x"});
      var session = debuggee.Session;
      var helper = session.DebuggingHelper;
      var factory = debuggee.Components.Resolve<IValueRoleFactory<ICorValue>>();
      // Text reads an object's ToString result in the debuggee through its object role and the
      // string role of the invocation.
      string Text(ICorValue value) => ((IStringValueRole) ((IObjectValueRole<ICorValue>) new SimpleValueReference<ICorValue>(value, frame, factory).GetPrimaryRole(session.EvaluationOptions))
        .GetInstanceMethodInvocationReference(method => method.Name == "ToString").GetPrimaryRole(session.EvaluationOptions)).GetString();
      // The metadata type of Box<int> is taken from the frame's containing type.
      var boxType = (JetBrains.Metadata.Reader.API.IMetadataClassType) ((MetadataLite.JetMetadataLite.JetMetadataTypeLite) ((Mono.Debugging.Win32.Values.CorFramePhysicalAdapter) ((Mono.Debugging.Backend.CallStacks.IStackFrameInternal) frame).PhysicalAdapter).ContainingType.MetadataType).MetadataType;
      var pick = frame.Frame.GetFunction().GetMethodInfo(session);
      var noSubstitution = new System.Collections.Generic.Dictionary<JetBrains.Metadata.Reader.API.IMetadataTypeParameter, JetBrains.Metadata.Reader.API.IMetadataType>();
      var stringType = JetBrains.Metadata.Reader.API.TypeNamesUtil.ParseTypeName("System.String");

      // A rank-2 array of Box<int> shows as "[,]" after the generic argument.
      Assert.Equal("Target.Box`1[System.Int32][,]", Text(helper.GetTypeObject(frame, JetBrains.Metadata.Reader.API.MetadataEx.MakeArrayType(boxType, 2))));
      Assert.Equal("System.String Pick[String](Int32, System.String)",
        Text(helper.GetMethodInfo(frame, new JetBrains.Metadata.Reader.API.MethodInstantiation(pick, new[] {stringType}), boxType, noSubstitution)));
      // Box declares a single field, Item, used here as a field of Box<int>.
      var item = new JetBrains.Metadata.Reader.API.FieldSpecification(boxType.Type.GetFields().Single(), boxType);
      Assert.Equal("Int32 Item", Text(helper.GetFieldInfo(frame, item, boxType, noSubstitution)));
      // A GC handle is made for argument 2, the string "x". Its address must be nonzero, and
      // freeing it by that address returns void.
      var address = helper.GCHandleAllocAddress(frame, SimpleCorValue.Create(((ICorDebugILFrame) frame.Frame).GetArgument(2, out var other) == 0 ? other : null));
      Assert.NotEqual(IntPtr.Zero, EvaluationTests.Read(address));
      Assert.Equal(CorElementType.ELEMENT_TYPE_VOID, helper.GCHandleFreeByAddress(frame, address).Value.Type());
      // Twice's function pointer is found by assembly name, type name and metadata token.
      Assert.NotEqual(IntPtr.Zero, EvaluationTests.Read(helper.GetMethodFunctionPointer(frame, debuggee.Assembly.FullName, "Target.Shape", debuggee.Assembly.GetType("Target.Shape").GetMethod("Twice").MetadataToken)));
      // A second assembly is compiled and loaded from its bytes, and its ToString starts with its
      // name and version.
      var loaded = helper.LoadAssembly(frame, System.IO.File.ReadAllBytes(Tests.DebuggerCommon.Target.Compile("namespace Loaded { public class Any { } }", "CorLoaded")), null);
      Assert.StartsWith("CorLoaded, Version=0.0.0.0", Text(loaded));
      // The default by-ref for string[] is a reference whose target is a null array.
      var place = helper.GetDefaultByRef(frame, MetadataLite.JetMetadataLite.JetMetadataToLite.ToLite(JetBrains.Metadata.Reader.API.MetadataEx.MakeArrayType(stringType, 1))).Value;
      Assert.Equal(CorElementType.ELEMENT_TYPE_BYREF, place.Type());
      Assert.True(((ICorDebugReferenceValue) place).Dereference().QIStrong<ICorDebugReferenceValue>().IsNull());
    }
  }
}
