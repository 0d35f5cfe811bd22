/*
 * Converts CodeDom compile units to and from byte arrays with BinaryFormatter, and renders a unit
 * as C# source. Serialize and TryGetCompileUnit are inverses of each other, and GenerateCode
 * stands apart from both.
 */
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using JetBrains.Annotations;
using Microsoft.CSharp;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public static class CodeDomExtensions
{
  [NotNull]
  public static byte[] Serialize([NotNull] this CodeCompileUnit compileUnit)
  {
    var formatter = new BinaryFormatter();
    using var stream = new MemoryStream();

    formatter.Serialize(stream, compileUnit);
    return stream.ToArray();
  }

  [CanBeNull]
  public static CodeCompileUnit TryGetCompileUnit([NotNull] this byte[] bytes)
  {
    var formatter = new BinaryFormatter();
    using var stream = new MemoryStream();

    stream.Write(bytes, 0, bytes.Length);
    // Rewind after writing, or Deserialize would start reading at the end of the stream.
    stream.Seek(0, SeekOrigin.Begin);

    // Returns null when the payload deserializes to some other type.
    return formatter.Deserialize(stream) as CodeCompileUnit;
  }

  public static string GenerateCode([NotNull] CodeCompileUnit unit)
  {
    using var writer = new StringWriter();
    // C bracing puts each opening brace on its own line.
    var options = new CodeGeneratorOptions {BracingStyle = "C"};
    var compiler = new CSharpCodeProvider();
    compiler.GenerateCodeFromCompileUnit(unit, writer, options);
    return writer.ToString();
  }
}
