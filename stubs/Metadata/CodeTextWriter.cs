// Stand-in for the IDE platform's metadata presentation (JetBrains.Metadata.Utils.CodeTextWriter): a type's name as C# writes it
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Utils.CodeTextWriter
{
  public static class CodeTextWriterEx
  {
    private static readonly Dictionary<string, string> ourKeywords = new Dictionary<string, string>
    {
      {"System.Void", "void"}, {"System.Boolean", "bool"}, {"System.Char", "char"}, {"System.SByte", "sbyte"}, {"System.Byte", "byte"},
      {"System.Int16", "short"}, {"System.UInt16", "ushort"}, {"System.Int32", "int"}, {"System.UInt32", "uint"}, {"System.Int64", "long"},
      {"System.UInt64", "ulong"}, {"System.Single", "float"}, {"System.Double", "double"}, {"System.Decimal", "decimal"},
      {"System.String", "string"}, {"System.Object", "object"}
    };

    /// <summary>
    /// The type as C# names it: keywords for the built-in types, T? for a nullable, generic arguments in angle brackets, nested types
    /// after a dot; with the namespace when asked.
    /// </summary>
    public static string RenderToCSharp(this IMetadataType type, bool fullyQualify = false) => type switch
    {
      IMetadataClassType { FullyQualifiedName: "System.Nullable`1", Arguments.Length: 1 } nullable => nullable.Arguments[0].RenderToCSharp(fullyQualify) + "?",
      IMetadataClassType classType when ourKeywords.TryGetValue(classType.FullyQualifiedName, out var keyword) => keyword,
      IMetadataClassType classType => Name(classType, fullyQualify) +
                                      (classType.Arguments.Length == 0 ? "" : "<" + string.Join(", ", classType.Arguments.Select(argument => argument.RenderToCSharp(fullyQualify))) + ">"),
      IMetadataArrayType array => array.ElementType.RenderToCSharp(fullyQualify) + "[" + new string(',', array.Rank - 1) + "]",
      IMetadataPointerType pointer => pointer.Type.RenderToCSharp(fullyQualify) + "*",
      IMetadataReferenceType reference => "ref " + reference.Type.RenderToCSharp(fullyQualify),
      _ => type.FullName
    };

    private static string Name(IMetadataClassType type, bool fullyQualify)
    {
      var name = Regex.Replace(type.FullyQualifiedName, "`[0-9]+", "");
      var @namespace = type.Type.NamespaceName;
      if (!fullyQualify && @namespace.Length > 0 && name.StartsWith(@namespace + "."))
        name = name.Substring(@namespace.Length + 1);
      return name.Replace('+', '.');
    }
  }
}
