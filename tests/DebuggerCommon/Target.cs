using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace Tests.DebuggerCommon
{
  /// <summary>
  /// A small target assembly compiled with its portable PDB into a folder of its own.
  /// </summary>
  internal static class Target
  {
    /// <summary>
    /// Holds the shared target source and compiles it with a portable PDB. Other tests assert exact
    /// line numbers, scopes and awaits in this text, so any edit to it shifts their expectations.
    /// Compile puts the dll and the pdb with the same base name into a new temporary folder, and
    /// records the source path as Worker.cs in that folder.
    /// </summary>
    public const string Source = @"using System.Threading.Tasks;
namespace Target
{
  public class Worker
  {
    public int Add(int a, int b)
    {
      var sum = a + b;
      {
        const int Limit = 10;
        var capped = sum > Limit ? Limit : sum;
        return capped;
      }
    }

    public async Task<int> TwiceAsync(int value)
    {
      await Task.Delay(1);
      var doubled = value * 2;
      await Task.Yield();
      return doubled;
    }
  }
}
";

    public static string Compile(string source = Source, string name = "Target")
    {
      // Each call gets its own folder, so repeated compiles never overwrite each other. The pdb
      // sits next to the dll under the same name.
      var folder = Directory.CreateTempSubdirectory().FullName;
      var dll = Path.Combine(folder, name + ".dll");
      var compilation = CSharpCompilation.Create(name, new[] {CSharpSyntaxTree.ParseText(source, path: Path.Combine(folder, "Worker.cs"), encoding: System.Text.Encoding.UTF8)},
        References(), new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
      using (var peStream = File.Create(dll))
      using (var pdbStream = File.Create(Path.ChangeExtension(dll, ".pdb")))
      {
        var result = compilation.Emit(peStream, pdbStream, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
        // A failed emit throws with all diagnostics joined, so a broken test source fails loudly.
        if (!result.Success)
          throw new System.InvalidOperationException(string.Join("\n", result.Diagnostics));
      }
      return dll;
    }

    /// <summary>
    /// Picks only three assemblies from the host's trusted platform assembly list, which is enough
    /// for the sources compiled here.
    /// </summary>
    public static MetadataReference[] References() =>
      ((string) System.AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
      .Where(path => Path.GetFileName(path) is "System.Runtime.dll" or "System.Private.CoreLib.dll" or "System.Threading.Tasks.dll")
      .Select(path => (MetadataReference) MetadataReference.CreateFromFile(path)).ToArray();
  }
}
