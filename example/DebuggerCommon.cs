/*
 * Four console entry points work over a compiled module and its portable PDB. Target writes a
 * small class to a .cs file beside the requested DLL path and compiles it in debug mode, writing
 * the DLL and a portable PDB side by side so the PDB is found later by changing the extension.
 * Symbols finds a method's metadata token with System.Reflection.Metadata, opens the matching PDB
 * through the symbol reader and prints the method's documents, sequence points and nested local
 * scopes. Mvid prints the module's version id, and PathMapOf parses one path map entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.OutputAssemblies;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.DiaSymReader.PortablePdb;

namespace Example
{
  /// <summary>
  /// What the debuggers read of a module: a small target compiled with its portable PDB, a method's symbols, the MVID, path maps.
  /// </summary>
  public static class DebuggerCommon
  {
    /// <summary>
    /// Supplies only the module path the symbol reader is given. Symbols fills it with the DLL
    /// path.
    /// </summary>
    private class Module : ISymbolModuleInfo
    {
      public string ModulePath { get; init; }
    }

    public static int Target(string folder)
    {
      Directory.CreateDirectory(folder);
      var dll = Path.GetFullPath(Path.Combine(folder, "Target.dll"));
      // The same text is written to the file the syntax tree is told it came from, so the PDB's
      // document entry names a file that exists with matching contents.
      var source = "namespace Target\n{\n  public class Worker\n  {\n    public int Add(int a, int b)\n    {\n      var sum = a + b;\n      return sum;\n    }\n  }\n}\n";
      File.WriteAllText(Path.ChangeExtension(dll, ".cs"), source);
      // Only the core library is referenced, which covers this source. Debug optimization keeps
      // locals such as sum in the emitted method.
      var compilation = CSharpCompilation.Create("Target", new[] {CSharpSyntaxTree.ParseText(source, path: Path.ChangeExtension(dll, ".cs"), encoding: System.Text.Encoding.UTF8)},
        new[] {MetadataReference.CreateFromFile(typeof(object).Assembly.Location)}, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
      using (var pe = File.Create(dll))
      using (var pdb = File.Create(Path.ChangeExtension(dll, ".pdb")))
        Console.WriteLine(compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb)).Success ? dll : "failed");
      return 0;
    }

    public static int Symbols(string dll, string typeName, string methodName)
    {
      uint token;
      using (var pe = new PEReader(File.OpenRead(dll)))
      {
        var metadata = pe.GetMetadataReader();
        // A token joins table and row: the MethodDef at row 1 is 0x06000001. Both method name and
        // declaring type name must match, and First throws when none does.
        token = (uint) MetadataTokens.GetToken(metadata.MethodDefinitions.First(h =>
          metadata.GetString(metadata.GetMethodDefinition(h).Name) == methodName && metadata.GetString(metadata.GetTypeDefinition(metadata.GetMethodDefinition(h).GetDeclaringType()).Name) == typeName));
      }
      // The symbol reader is created on this lifetime, which ends when the method returns.
      using var lifetime = new LifetimeDefinition();
      var symbols = SymManagedReader.Create(new PortablePdbSymReader(File.OpenRead(Path.ChangeExtension(dll, ".pdb"))), new PathResolutionManager(), DebugInfoType.PortablePdb,
        () => null, lifetime.Lifetime, Logger.GetLogger(typeof(DebuggerCommon)), new Module {ModulePath = dll});
      var method = symbols.GetMethod(token);
      Console.WriteLine($"{typeName}.{methodName} 0x{token:X8} in {string.Join(", ", method.Documents.Select(d => d.Url.OriginUrl))}");
      foreach (var point in method.SequencePoints)
        Console.WriteLine("  " + point);
      void Print(IManagedLocalScope scope, int depth)
      {
        Console.WriteLine($"{new string(' ', depth * 2)}scope IL_{scope.StartOffset:X4}-IL_{scope.EndOffset:X4}: " +
                          string.Join(", ", scope.Locals.Select(l => $"{l.Name} (slot {l.SlotIndex})").Concat(scope.Constants.Select(c => $"const {c.Name} = {c.Value}"))));
        foreach (var child in scope.Children)
          Print(child, depth + 1);
      }
      // Scopes print recursively at two spaces per level from depth 1. Each scope shows its IL
      // range, its locals with their slots and its constants with their values.
      Print(method.RootScope, 1);
      return 0;
    }

    public static int Mvid(string dll)
    {
      Console.WriteLine(MetadataUtil.ReadMvid(dll));
      return 0;
    }

    public static int PathMapOf(string text)
    {
      var map = PathMap.TryParse(text);
      Console.WriteLine(map.IsEmpty ? "not a path map" : map.Key + " -> " + map.Value);
      // Exit code 1 marks text that did not parse as a path map.
      return map.IsEmpty ? 1 : 0;
    }
  }
}
