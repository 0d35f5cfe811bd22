/*
 * Tests what the physical adapter of a debuggee frame gives: the frame's arguments, locals, this
 * and generic arguments, and whether a hoisted local's scope covers the IP. Frames are entered
 * through CorDebuggee with real objects and values, and the results are read through value roles
 * with the session's evaluation options. One test also writes an argument through its reference
 * and reads it back both through its role and by evaluating the expression a.
 */
using System;
using System.Linq;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.Values;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class FrameValuesTests
  {
    private const string Source = @"namespace Target
{
  public class Worker
  {
    public int Size = 2;

    public int Compute(int a, string name)
    {
      var local = a * 10;
      {
        var inner = local + 1;
        return inner;
      }
    }
  }

  public class Box<T>
  {
    public U Pick<U>(T item, U other) => other;

    public async System.Threading.Tasks.Task<int> WaitAsync(int delay)
    {
      var before = delay + 1;
      await System.Threading.Tasks.Task.Delay(delay);
      return before;
    }
  }
}
";

    [Fact]
    public void ArgumentsShiftedByThisLocalsOfTheScopeAndThisComeWithTheirRoles()
    {
      using var debuggee = new CorDebuggee(Source, "CorFrameValues");
      var worker = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker"));
      // IL offset 1 comes before the inner block, so only local is in scope; 40 and 41 fill the
      // first two local slots, and Enter pads any others with null.
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 1, worker, new object[] {4, "box"}, 40, 41);
      var adapter = (CorFramePhysicalAdapter) ((IStackFrameInternal) frame).PhysicalAdapter;

      var arguments = adapter.GetArguments().ToList();
      // The arguments come without this even though this is the instance method's first IL
      // argument, so a, at index 0, holds 4.
      Assert.Equal(new[] {"a", "name"}, arguments.Select(argument => argument.DefaultName));
      Assert.Equal(4, ((IPrimitiveValueRole) arguments[0].GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetPrimitive());
      Assert.Equal("box", ((IStringValueRole) arguments[1].GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetString());
      Assert.Equal(new[] {"local"}, adapter.GetLocalVariables().Select(local => local.DefaultName));
      var self = (IObjectValueRole<Mono.Debugging.Win32.ICorValue>) adapter.GetThis().GetPrimaryRole(debuggee.Session.EvaluationOptions);
      Assert.Equal("Target.Worker", self.Type.FullName);
      // Size is Worker's only instance field, and it is 2 because Activator ran the field
      // initializer.
      Assert.Equal(2, ((IPrimitiveValueRole) self.GetInstanceFieldReferences(_ => true).Single().GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetPrimitive());

      var written = (Mono.Debugging.Win32.Values.ValueReferences.CorArgumentReferenceBase) arguments[0];
      // Writes 9 into a through the argument's reference, using a primitive that the value factory
      // makes for this frame.
      written.SetValue(debuggee.Components.Resolve<MetadataLite.Services.IValueFactory<Mono.Debugging.Win32.ICorValue>>().CreatePrimitive(frame, debuggee.Session.EvaluationOptions, 9), debuggee.Session.EvaluationOptions);
      Assert.Equal(9, ((IPrimitiveValueRole) written.GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetPrimitive());
      // Evaluating a sees 9 as well, so the write reached the frame and not only the reference
      // object.
      Assert.Equal(9, EvaluationTests.Read(debuggee.Evaluate(frame, "a").Value));
    }

    [Fact]
    public void AFrameOfAGenericMethodGivesTheTypesAndTheMethodsArguments()
    {
      using var debuggee = new CorDebuggee(Source, "CorGenericFrame");
      var box = debuggee.Assembly.GetType("Target.Box`1").MakeGenericType(typeof(int));
      // This is Box<int>.Pick<string>, so the type's generic argument is int, the method's is
      // string, and the arguments are 1 and "x".
      var frame = debuggee.Enter(box.GetMethod("Pick").MakeGenericMethod(typeof(string)), 0, Activator.CreateInstance(box), new object[] {1, "x"});
      var adapter = (CorFramePhysicalAdapter) ((IStackFrameInternal) frame).PhysicalAdapter;

      Assert.Equal(new[] {"System.Int32"}, adapter.TypeGenericArguments.Select(type => type.MetadataType.FullName));
      Assert.Equal(new[] {"System.String"}, adapter.MethodGenericArguments.Select(type => type.MetadataType.FullName));
      Assert.Equal("Target.Box`1[System.Int32]", adapter.ContainingType.MetadataType.FullName);
      // The argument types follow the instantiation: T is Int32 and U is String.
      Assert.Equal(new[] {"System.Int32", "System.String"}, adapter.GetArguments().Select(argument => argument.GetPrimaryRole(debuggee.Session.EvaluationOptions).Type.FullName));
    }

    [Fact]
    public void AHoistedLocalOfAnAsyncMethodIsInScopeOnlyWhereThePdbSaysSo()
    {
      using var debuggee = new CorDebuggee(Source, "CorAsyncFrame");
      // The compiler nests WaitAsync's state machine inside Box<T>, so the state machine is
      // generic over T and has to be closed with int.
      var stateMachine = debuggee.Assembly.GetType("Target.Box`1").GetNestedTypes(System.Reflection.BindingFlags.NonPublic).Single(type => type.Name.Contains("WaitAsync")).MakeGenericType(typeof(int));
      var moveNext = stateMachine.GetMethod("MoveNext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      // Enters MoveNext at the given offset and asks whether the first hoisted local scope covers
      // the frame's IP.
      bool InScope(int ilOffset)
      {
        var frame = debuggee.Enter(moveNext, ilOffset, Activator.CreateInstance(stateMachine), new object[0]);
        return ((CorFramePhysicalAdapter) ((IStackFrameInternal) frame).PhysicalAdapter).ScopeMatchesCurrentIP(0);
      }

      // This first frame only serves to get the module, whose PDB reader gives the method's
      // scopes.
      var module = debuggee.Enter(moveNext, 0, Activator.CreateInstance(stateMachine), new object[0]).Frame.GetFunction().GetModule();
      var scope = debuggee.Session.GetReaderForModule(module).GetMethod((uint) moveNext.MetadataToken).StateMachineHoistedLocalScopes.Scopes[0];
      // The scope is half-open: its start and its end minus one are inside, while its end and its
      // start minus one are outside.
      Assert.True(InScope(scope.StartOffset));
      Assert.True(InScope(scope.EndOffset - 1));
      Assert.False(InScope(scope.EndOffset));
      Assert.False(InScope(scope.StartOffset - 1));
    }
  }
}
