/*
 * Reads the portable PDB of the compiled Target through SymManagedReader. The tests check Add's
 * documents, lines, coordinates, scopes, locals and constants, then TwiceAsync's async stepping
 * data and hoisted scopes. Finally the reader takes an EnC delta carrying a line edit and an empty
 * PDB delta, and the test checks that only the state machine's lines move, while a delta that
 * cannot be read is refused.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util.Logging;
using Microsoft.DiaSymReader.PortablePdb;
using Xunit;

namespace Tests.DebuggerCommon
{
  public class SymbolReaderTests
  {
    /// <summary>
    /// Supplies only the module path.
    /// </summary>
    private class Module : ISymbolModuleInfo
    {
      public string ModulePath { get; init; }
    }

    /// <summary>
    /// Finds the single method definition with this method name and declaring type name. Single
    /// throws if there are none or several. The result is the metadata token as a uint.
    /// </summary>
    private static uint Token(string dll, string type, string method)
    {
      using var pe = new PEReader(File.OpenRead(dll));
      var metadata = pe.GetMetadataReader();
      var handle = metadata.MethodDefinitions.Single(h =>
      {
        var definition = metadata.GetMethodDefinition(h);
        return metadata.GetString(definition.Name) == method && metadata.GetString(metadata.GetTypeDefinition(definition.GetDeclaringType()).Name) == type;
      });
      return (uint) MetadataTokens.GetToken(handle);
    }

    /// <summary>
    /// A portable PDB of an Edit and Continue generation that updates no method.
    /// </summary>
    private static byte[] EmptyPdbDelta()
    {
      // Builds a portable PDB over an empty metadata builder, with a zero row count for every
      // table, so the delta describes no method.
      var pdb = new PortablePdbBuilder(new MetadataBuilder(), ImmutableArray.Create(new int[MetadataTokens.TableCount]), default);
      var blob = new BlobBuilder();
      pdb.Serialize(blob);
      return blob.ToArray();
    }

    [Fact]
    public void AMethodsSymbolsComeFromThePortablePdbAndMoveWithALineEdit()
    {
      var dll = Target.Compile();
      using var lifetime = new LifetimeDefinition();
      var paths = new PathResolutionManager();
      var symbols = SymManagedReader.Create(new PortablePdbSymReader(File.OpenRead(Path.ChangeExtension(dll, ".pdb"))), paths, DebugInfoType.PortablePdb, () => null,
        lifetime.Lifetime, Logger.GetLogger<SymbolReaderTests>(), new Module {ModulePath = dll});
      var source = Path.Combine(Path.GetDirectoryName(dll), "Worker.cs");

      var add = symbols.GetMethod(Token(dll, "Worker", "Add"));
      Assert.Equal(new[] {source}, add.Documents.Select(d => d.Url.OriginUrl));
      Assert.Equal(new[] {7, 8, 9, 11, 12, 14}, add.GetNonHiddenSequencePoints().Select(p => p.StartLine).ToArray());
      Assert.Equal("(7, 5) - (14, 48)", ((SymManagedMethod) add).Coords.ToString());
      var outer = add.RootScope.Children.Single();
      Assert.Equal(new[] {"sum"}, outer.Locals.Select(l => l.Name));
      var inner = outer.Children.Single();
      Assert.Equal(new[] {"capped"}, inner.Locals.Select(l => l.Name));
      // The constant's value comes back boxed, so it is compared as an object.
      Assert.Equal(("Limit", (object) 10), (inner.Constants.Single().Name, inner.Constants.Single().Value));
      // The inner block scope lies inside the outer one.
      Assert.True(inner.StartOffset > outer.StartOffset && inner.EndOffset <= outer.EndOffset);

      var kickoff = Token(dll, "Worker", "TwiceAsync");
      var moveNext = symbols.GetMethod(Token(dll, "<TwiceAsync>d__1", "MoveNext"));
      // MoveNext points back to TwiceAsync as its kickoff method. Each of the two awaits yields
      // once and resumes in MoveNext itself.
      Assert.Equal(kickoff, moveNext.KickoffMethod);
      Assert.Equal(2, moveNext.AsyncMethodSteppingInformation.YieldOffsets.Length);
      Assert.Equal(new[] {moveNext.Token, moveNext.Token}, moveNext.AsyncMethodSteppingInformation.ResumeMethods.Select(t => t.Value));
      Assert.Contains(moveNext.SequencePoints, p => p.IsHidden);
      var hoisted = moveNext.StateMachineHoistedLocalScopes.Scopes;
      Assert.NotEmpty(hoisted);
      // Each hoisted scope has a positive length, and its end offset equals its start offset plus
      // that length.
      Assert.All(hoisted, scope => Assert.True(scope.Length > 0 && scope.EndOffset == scope.StartOffset + scope.Length));

      Assert.Null(symbols.GetDocument(paths.CreateSymbolUrl("/nowhere/Other.cs")));
      Assert.Same(add.Documents.Single(), symbols.GetDocument(paths.CreateUserPathFrom(source)));

      var before = moveNext.GetNonHiddenSequencePoints().Select(p => p.StartLine).ToArray();
      // The line change maps the first visible line of MoveNext to two lines further down.
      Assert.True(symbols.TryUpdateReader(new EnCDelta(new[] {new LineEdit(source, new[] {new LineChange(before.Min(), before.Min() + 2)})}, new PdbDelta(EmptyPdbDelta(), new int[0]))));
      // Every visible line of MoveNext moves by 2. Add's lines come before the changed line and
      // stay as they were.
      Assert.Equal(before.Select(line => line + 2), symbols.GetMethod(moveNext.Token).GetNonHiddenSequencePoints().Select(p => p.StartLine));
      Assert.Equal(new[] {7, 8, 9, 11, 12, 14}, symbols.GetMethod(add.Token).GetNonHiddenSequencePoints().Select(p => p.StartLine));
      // Bytes that are not a portable PDB make TryUpdateReader return false.
      Assert.False(symbols.TryUpdateReader(new EnCDelta(new LineEdit[0], new PdbDelta(new byte[] {1, 2, 3}, new int[0]))));
    }
  }
}
