/*
 * Turns a metadata type into its C# spelling. It tries, in turn, a keyword for the whole name,
 * then a keyword element type followed by array brackets, and otherwise the full name with '+'
 * turned into '.' and any generic arity replaced by formatted arguments.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Debugging.Client.Values.Render;

namespace MetadataLite.API.Formatting
{
  public static class MetadataTypeLiteFormatting
  {
    private static readonly Dictionary<string, string> ourKeywords = new Dictionary<string, string>
    {
      ["System.Boolean"] = "bool", ["System.Char"] = "char", ["System.SByte"] = "sbyte", ["System.Byte"] = "byte",
      ["System.Int16"] = "short", ["System.UInt16"] = "ushort", ["System.Int32"] = "int", ["System.UInt32"] = "uint",
      ["System.Int64"] = "long", ["System.UInt64"] = "ulong", ["System.Single"] = "float", ["System.Double"] = "double",
      ["System.Decimal"] = "decimal", ["System.String"] = "string", ["System.Object"] = "object", ["System.Void"] = "void"
    };

    /// <summary>
    /// The type as C# writes it: keywords for the built-in types, generic arguments in angle brackets, '.' between nested types.
    /// </summary>
    public static string FormatCSharp(this IMetadataTypeLite type, IPresentationOptions options)
    {
      if (ourKeywords.TryGetValue(type.FullName, out var keyword))
        return keyword;
      var bracket = type.FullName.IndexOf('[');
      // For example, System.Int32[] gives int[] and System.Int32[,] gives int[,]. The tick test
      // keeps generic names that contain brackets out of this case.
      if (bracket > 0 && type.FullName.EndsWith("]") && !type.FullName.Contains('`') && ourKeywords.TryGetValue(type.FullName.Substring(0, bracket), out var elementKeyword))
        return elementKeyword + type.FullName.Substring(bracket);
      var name = type.FullName.Replace('+', '.');
      var tick = name.IndexOf('`');
      if (tick < 0)
        return name;
      // Open definitions have no arguments, so blank slots are written instead:
      // System.Collections.Generic.Dictionary`2 gives System.Collections.Generic.Dictionary<, >.
      var arguments = type.GenericArguments.Length > 0 ? type.GenericArguments.Select(argument => argument.FormatCSharp(options)) : Enumerable.Repeat("", type.GenericParameterCount);
      return name.Substring(0, tick) + "<" + string.Join(", ", arguments) + ">";
    }
  }
}
