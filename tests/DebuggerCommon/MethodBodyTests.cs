/*
 * Compiles a one-class generic sample, loads it through the metadata loader and decodes the IL
 * body of its Describe method. The test checks that the locals, the string and field operands, the
 * generic method calls and the branch targets all come back resolved against the types that own
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Xunit;

namespace Tests.DebuggerCommon
{
  public class MethodBodyTests
  {
    /// <summary>
    /// The for loop and the string concatenation give Describe exactly one ldstr, one ldfld and at
    /// least one br.s. The Single and First calls below depend on that.
    /// </summary>
    private const string Source = @"namespace Sample
{
  public class Box<T>
  {
    public T Value;

    public string Describe(int count)
    {
      var items = new System.Collections.Generic.List<T>();
      for (var i = 0; i < count; i++)
        items.Add(Value);
      return ""n="" + items.Count;
    }
  }
}
";

    [Fact]
    public void AMethodBodyDecodesIntoInstructionsWithTheirOperandsAndLocalsResolvedAcrossAssemblies()
    {
      // Target.Compile writes the assembly into a fresh temporary folder and returns the dll path.
      var assembly = MetadataLoader.LoadFrom(FileSystemPath.Parse(Target.Compile(Source, "Sample")));
      var box = assembly.Internals.GetTypeFromQualifiedName("Sample.Box`1", false) as IMetadataClassType;
      var describe = box.Type.GetMethods().Single(method => method.Name == "Describe");
      using var reader = assembly.CreateImageBodyReader();
      var body = reader.GetMethodBody(describe);
      var instructions = body.Instructions;

      Assert.Equal("System.Collections.Generic.List`1[T]", body.LocalVariables[0].Type.FullName);
      Assert.Equal("n=", instructions.Single(instruction => instruction.Code.Value == OpcodeValue.Ldstr).GetStringOperand());
      var value = instructions.Single(instruction => instruction.Code.Value == OpcodeValue.Ldfld).GetFieldSpecificationOperand();
      Assert.Equal(("Value", "Sample.Box`1[T]"), (value.Field.Name, value.OwnerType.FullName));

      var add = instructions.Select(instruction => instruction.Operand).OfType<MethodInstantiation>().Single(call => call.MethodSpecification.Method.Name == "Add").MethodSpecification;
      // Add is not generic itself, so no method type arguments are passed. Substituting the owner
      // List<T> turns Add's parameter into Box's T.
      var parameter = add.Method.Parameters.Single().Type.SubstituteGenericArguments(add, new IMetadataType[0]);
      // Maps Box's T to Describe's first parameter type, int. The trace runs List<T>.Add(T), then
      // T, then System.Int32, which is a value type, while the owner List<T> stays a reference
      // type.
      var substitution = new Dictionary<IMetadataTypeParameter, IMetadataType> {[describe.DeclaringType.TypeParameters[0]] = describe.Parameters[0].Type};
      Assert.Equal("System.Int32", parameter.SubstituteGenericArguments(substitution).FullName);
      Assert.True(parameter.SubstituteGenericArguments(substitution).IsValueType());
      Assert.False(add.OwnerType.IsValueType());

      var branch = instructions.First(instruction => instruction.Code.Value == OpcodeValue.Br_S);
      // A branch operand holds the target's IL offset. GetBranchTargetInstructionIndex turns that
      // offset into a position in the decoded list, and the instruction at that position must
      // start at the same offset.
      Assert.Equal(branch.Operand, instructions[branch.GetBranchTargetInstructionIndex(instructions)].Offset);
    }
  }
}
