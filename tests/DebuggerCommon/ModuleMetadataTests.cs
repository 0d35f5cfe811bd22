/*
 * Wraps a compiled target in DebuggerModuleMetadata and checks that its image body reader returns
 * the same IL bytes that System.Reflection.Metadata reads for the same token. It then emits a real
 * Edit and Continue metadata delta with Roslyn for a change to Worker.Add and applies it to the
 * module. After the delta, the test checks the change event, the generation, the combined byte
 * length and that no image body reader is offered any more.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace Tests.DebuggerCommon
{
  public class ModuleMetadataTests
  {
    /// <summary>
    /// The metadata of an Edit and Continue generation after the target's first one, changing Worker.Add.
    /// </summary>
    private static byte[] MetadataDelta(string dll)
    {
      // Uses the same references and debug optimization level as Target.Compile, so the baseline
      // built from the dll on disk describes this compilation.
      var before = CSharpCompilation.Create("Target", new[] {CSharpSyntaxTree.ParseText(Target.Source)}, Target.References(),
        new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
      // The only edit is to Add's body, where "a + b" becomes "a + b + 1".
      var after = before.ReplaceSyntaxTree(before.SyntaxTrees.Single(), CSharpSyntaxTree.ParseText(Target.Source.Replace("a + b", "a + b + 1")));
      var module = ModuleMetadata.CreateFromImage(File.ReadAllBytes(dll));
      var metadata = module.GetMetadataReader();
      using var pe = new PEReader(File.OpenRead(dll));
      // Every method gets empty EnC debug information. Local signatures are read from the method
      // bodies in the PE image. pe stays open until this method returns, which is after
      // EmitDifference has used it.
      var baseline = EmitBaseline.CreateInitialBaseline(before, module, _ => EditAndContinueMethodDebugInformation.Create(default, default),
        handle => pe.GetMethodBody(metadata.GetMethodDefinition(handle).RelativeVirtualAddress).LocalSignature, true);
      IMethodSymbol Add(Compilation compilation) => compilation.GetTypeByMetadataName("Target.Worker").GetMembers("Add").OfType<IMethodSymbol>().Single();
      using var metadataStream = new MemoryStream();
      // The predicate reports no added symbols. Only the metadata delta is kept, and the IL and
      // PDB deltas go to streams that are thrown away.
      var result = after.EmitDifference(baseline, new[] {new SemanticEdit(SemanticEditKind.Update, Add(before), Add(after))}, _ => false, metadataStream, new MemoryStream(), new MemoryStream());
      Assert.True(result.Success, string.Join("\n", result.Diagnostics));
      return metadataStream.ToArray();
    }

    [Fact]
    public void AModulesMetadataTakesTheDeltaOfItsGenerationAndReadsMethodBodies()
    {
      var dll = Target.Compile();
      var image = File.ReadAllBytes(dll);
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), image, true, FileSystemPath.Parse(dll));
      Assert.NotNull(module.OriginalPeFile);
      using var pe = new PEReader(new MemoryStream(image));
      var metadata = pe.GetMetadataReader();
      var add = metadata.MethodDefinitions.Single(h => metadata.GetString(metadata.GetMethodDefinition(h).Name) == "Add");
      var body = pe.GetMethodBody(metadata.GetMethodDefinition(add).RelativeVirtualAddress).GetILBytes();

      var cookie = module.CreateImageBodyReader();
      var reader = (ImageBodyReader) cookie.Reader;
      // A reader cookie owns its reader, so disposing the cookie disposes the reader. A new cookie
      // can still hand out a fresh reader before any delta is applied.
      Assert.Equal(body, reader.GetMethodBody(new MetadataToken((uint) MetadataTokens.GetToken(add))));
      cookie.Dispose();
      Assert.True(reader.IsDisposed);
      Assert.NotNull(module.CreateImageBodyReader().Reader);

      var changes = 0;
      module.MetadataChanged.Advise(JetBrains.Lifetimes.Lifetime.Eternal, _ => changes++);
      var delta = MetadataDelta(dll);
      // After one delta the module reports generation 1 and is no longer a full assembly. Its
      // Bytes are exactly as long as the image's metadata plus the delta.
      module.ApplyDelta(new MemoryStream(delta));
      Assert.Equal(1, changes);
      Assert.Equal(1, module.MetadataAssembly.MetadataAccess.Generation);
      Assert.False(module.IsFullAssembly);
      Assert.Equal(pe.GetMetadata().Length + delta.Length, module.Bytes.Length);
      Assert.Null(module.CreateImageBodyReader().Reader);

      // Applying the same delta a second time raises no further MetadataChanged event.
      module.ApplyDelta(new MemoryStream(delta));
      Assert.Equal(1, changes);
    }
  }
}
