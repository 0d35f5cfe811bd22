/*
 * Three console entry points use debugger-core pieces that run without a live process. Arithmetic
 * parses an opcode name and typed literals and routes the opcode to conversion, comparison, unary
 * or binary evaluation on the shared arithmetic instance. Attributes loads a type's metadata,
 * converts it to the lite model and prints the known attributes of the type, its fields and its
 * properties. NearestPath builds a container from the debugger's components and asks the heuristic
 * path resolver for the closest match to a path under one directory.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;

namespace Example
{
  /// <summary>
  /// The debugger core's jobs that need no debuggee: IL arithmetic, the debugger attributes of a type, the nearest source path.
  /// </summary>
  public static class Debugging
  {
    /// <summary>
    /// Runs an IL opcode on values written as 5, 5L, 5u, 5.0 or 5f.
    /// </summary>
    public static int Arithmetic(string opcode, string[] values)
    {
      // Dots become underscores and case is ignored, so conv.ovf.i4 parses as Conv_Ovf_I4.
      var code = new Opcode(Enum.Parse<OpcodeValue>(opcode.Replace('.', '_'), true));
      var operands = values.Select(Parse).ToArray();
      var arithmetic = ClrArithmetic.Instance;
      object result;
      try
      {
        // The enum name picks the route. Names starting with Conv are conversions, the five
        // comparison opcodes go to Compare, a single operand means unary, and otherwise the call
        // is binary, signed unless the name ends in _Un. For add with 5 and 2L, the binary path
        // gets an int and a long.
        result = code.Value.ToString().StartsWith("Conv") ? arithmetic.Conv(code, operands[0])
        : code.Value is OpcodeValue.Ceq or OpcodeValue.Cgt or OpcodeValue.Cgt_Un or OpcodeValue.Clt or OpcodeValue.Clt_Un ? arithmetic.Compare(code, operands[0], operands[1])
        : operands.Length == 1 ? arithmetic.EvaluateUnary(code, operands[0], true)
        : arithmetic.EvaluateBinary(code, operands[0], operands[1], !code.Value.ToString().EndsWith("_Un"));
      }
      catch (ArithmeticException e)
      {
        // Arithmetic faults such as overflow or division by zero are printed with their type and
        // give exit code 1.
        Console.WriteLine($"{e.GetType().Name}: {e.Message}");
        return 1;
      }
      Console.WriteLine($"{result} ({result.GetType().Name})");
      return 0;
    }

    /// <summary>
    /// The suffix picks the type: 5L is long, 5u is uint, 5f is float, text with a dot is double
    /// and the rest is int. Suffixes are tested before the dot, so 5.0f is a float.
    /// </summary>
    private static object Parse(string text) =>
      text.EndsWith("L") ? long.Parse(text.TrimEnd('L')) : text.EndsWith("u") ? uint.Parse(text.TrimEnd('u')) : text.EndsWith("f") ? float.Parse(text.TrimEnd('f'))
      : text.Contains('.') ? double.Parse(text) : (object) int.Parse(text);

    public static int Attributes(string dll, string typeName)
    {
      var type = JetMetadataToLite.ToLite(MetadataLoader.LoadFrom(FileSystemPath.Parse(System.IO.Path.GetFullPath(dll))).Internals.GetTypeFromQualifiedName(typeName, false));
      foreach (var attribute in type.GetKnownAttributes())
        Console.WriteLine($"{typeName}: {Describe(attribute)}");
      foreach (var member in type.GetFields().Cast<IMetadataEntityLite>().Concat(type.GetProperties()))
        foreach (var attribute in member.GetKnownAttributes())
          Console.WriteLine($"{member.Name}: {Describe(attribute)}");
      return 0;
    }

    /// <summary>
    /// Lists only the attribute's own public instance properties, skipping Target, as name=value
    /// pairs after the type name.
    /// </summary>
    private static string Describe(Attribute attribute) => attribute.GetType().Name + " " + string.Join(", ", attribute.GetType()
      .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(property => property.Name != "Target")
      .Select(property => $"{property.Name}={property.GetValue(attribute)}"));

    public static int NearestPath(string directory, string path)
    {
      var builder = new ContainerBuilder();
      // Components are registered for the DebuggerType kind from its own assembly, and ILogger is
      // mapped to a logger for this class.
      builder.RegisterComponents(typeof(DebuggerType), new[] {typeof(DebuggerType).Assembly});
      builder.RegisterInstance(Logger.GetLogger(typeof(Debugging))).As<ILogger>();
      using var container = builder.Build();
      var resolver = container.Resolve<HeuristicPathResolver>();
      resolver.AddDirectory(FileSystemPath.Parse(System.IO.Path.GetFullPath(directory)));
      // Prints none when the resolver returns null.
      Console.WriteLine(resolver.GetNearestPath(path) ?? "none");
      return 0;
    }
  }
}
