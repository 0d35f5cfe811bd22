using System;
using System.Linq;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.Values;
using Xunit;

namespace Tests.DebuggingWin32
{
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
}
";

    [Fact]
    public void ArgumentsShiftedByThisLocalsOfTheScopeAndThisComeWithTheirRoles()
    {
      using var debuggee = new CorDebuggee(Source, "CorFrameValues");
      var worker = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Worker"));
      var frame = debuggee.Enter(debuggee.Method("Target.Worker", "Compute"), 1, worker, new object[] {4, "box"}, 40, 41);
      var adapter = (CorFramePhysicalAdapter) ((IStackFrameInternal) frame).PhysicalAdapter;

      var arguments = adapter.GetArguments().ToList();
      Assert.Equal(new[] {"a", "name"}, arguments.Select(argument => argument.DefaultName));
      Assert.Equal(4, ((IPrimitiveValueRole) arguments[0].GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetPrimitive());
      Assert.Equal("box", ((IStringValueRole) arguments[1].GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetString());
      Assert.Equal(new[] {"local"}, adapter.GetLocalVariables().Select(local => local.DefaultName));
      var self = (IObjectValueRole<Mono.Debugging.Win32.ICorValue>) adapter.GetThis().GetPrimaryRole(debuggee.Session.EvaluationOptions);
      Assert.Equal("Target.Worker", self.Type.FullName);
      Assert.Equal(2, ((IPrimitiveValueRole) self.GetInstanceFieldReferences(_ => true).Single().GetPrimaryRole(debuggee.Session.EvaluationOptions)).GetPrimitive());
    }
  }
}
