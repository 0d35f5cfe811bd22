/*
 * Exercises the symbol model with small in-memory stubs of the document, sequence point, reader
 * and import interfaces. Covered are how aggregated readers pick an answer, how sequence points
 * merge into one span, how imports resolve to types, how the MVID is read from a dll, how the
 * Roslyn reference cache behaves and how a path map is split. Every stub creates and compares its
 * URLs through the one shared PathResolutionManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.OutputAssemblies;
using Debugger.Common.PathResolution;
using JetBrains.Lifetimes;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using Microsoft.DiaSymReader;
using Xunit;

namespace Tests.DebuggerCommon
{
  public class SymbolModelTests
  {
    /// <summary>
    /// Stubs and assertions share this one manager so that symbol URLs and user paths are created
    /// and matched the same way everywhere.
    /// </summary>
    private static readonly PathResolutionManager ourPaths = new PathResolutionManager();

    /// <summary>
    /// A document is just a URL here. It has no methods and a null checksum.
    /// </summary>
    private class Document : IManagedSymbolDocument
    {
      public Document(string url) => Url = ourPaths.CreateSymbolUrl(url);
      public ISymbolUrl Url { get; }
      public IReadOnlyList<IManagedSymbolMethod> GetMethods() => new IManagedSymbolMethod[0];
      public byte[] Checksum => null;
    }

    /// <summary>
    /// Fixed coordinates for a sequence point. The hidden flag defaults to false.
    /// </summary>
    private class Point : ManagedSequencePoint
    {
      public Point(IManagedSymbolDocument document, int offset, int startLine, int startColumn, int endLine, int endColumn, bool hidden = false)
      {
        Document = document;
        Offset = offset;
        (StartLine, StartColumn, EndLine, EndColumn, IsHidden) = (startLine, startColumn, endLine, endColumn, hidden);
      }

      public override int StartLine { get; }
      public override int EndLine { get; }
      public override int StartColumn { get; }
      public override int EndColumn { get; }
      public override int Offset { get; }
      public override bool IsHidden { get; }
      public override IManagedSymbolDocument Document { get; }
    }

    /// <summary>
    /// Looks up methods by token and returns null when a token is missing. It matches documents by
    /// URL or user path through ourPaths, never supplies an unmanaged reader and rejects every EnC
    /// update.
    /// </summary>
    private class Reader : IManagedSymbolReader
    {
      private readonly Dictionary<uint, IManagedSymbolMethod> myMethods;
      private readonly IManagedSymbolDocument[] myDocuments;

      public Reader(SymbolsType type, Dictionary<uint, IManagedSymbolMethod> methods, params IManagedSymbolDocument[] documents)
      {
        SymbolsType = type;
        myMethods = methods;
        myDocuments = documents;
      }

      public SymbolsType SymbolsType { get; }
      public IManagedSymbolMethod GetMethod(uint token) => myMethods.TryGetValue(token, out var method) ? method : null;
      public IManagedSymbolDocument GetDocument(ISymbolUrl url) => myDocuments.FirstOrDefault(document => document.Url.Match(url));
      public IManagedSymbolDocument GetDocument(IUserDebugPath userPath) => myDocuments.FirstOrDefault(document => ourPaths.Matches(document.Url, userPath));
      public IReadOnlyList<IManagedSymbolDocument> GetDocuments() => myDocuments;
      public IPathResolutionManager PathResolutionManager => ourPaths;
      public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader => null;
      public bool TryUpdateReader(EnCDelta enCDelta) => false;
    }

    [Fact]
    public void AggregatedReadersAnswerWithTheFirstReaderThatKnows()
    {
      // a and a2 share one URL but are different objects, so Assert.Same shows which reader
      // answered.
      var (a, a2, b) = (new Document("/src/A.cs"), new Document("/src/A.cs"), new Document("/src/B.cs"));
      var method = new Dictionary<uint, IManagedSymbolMethod> {{0x06000001, null}};
      var first = new Reader(SymbolsType.Pdb, new Dictionary<uint, IManagedSymbolMethod>(), a);
      var second = new Reader(SymbolsType.PdbPortable, new Dictionary<uint, IManagedSymbolMethod>(), a2, b);

      // Both aggregating implementations must pass the same checks.
      foreach (IManagedSymbolReader aggregated in new IManagedSymbolReader[] {new AggregatedReader(first, second), new AggregatedManagedSymbolReader(ourPaths, new[] {first, second})})
      {
        // first holds a and second holds a2 under the same URL. The expected answer is a, which
        // comes from the first reader.
        Assert.Same(a, aggregated.GetDocument(ourPaths.CreateSymbolUrl("/src/A.cs")));
        // Only second knows B. The test expects the upper-case "/SRC" user path to find
        // "/src/B.cs".
        Assert.Same(b, aggregated.GetDocument(ourPaths.CreateUserPathFrom("/SRC/B.cs")));
        // Three documents go in but only two URLs come out: a2 duplicates a's URL and does not
        // appear again.
        Assert.Equal(new[] {"/src/A.cs", "/src/B.cs"}, aggregated.GetDocuments().Select(document => document.Url.OriginUrl));
        // Neither reader has token 1, so the aggregate answers null.
        Assert.Null(aggregated.GetMethod(1));
      }
      // AggregatedReader reports the first reader's symbols type, while
      // AggregatedManagedSymbolReader reports the second's.
      Assert.Equal(SymbolsType.Pdb, new AggregatedReader(first, second).SymbolsType);
      Assert.Equal(SymbolsType.PdbPortable, new AggregatedManagedSymbolReader(ourPaths, new[] {first, second}).SymbolsType);
    }

    [Fact]
    public void SequencePointsOfOneDocumentMergeIntoOneSpanWithTheirInstructionsInOrder()
    {
      var (document, other) = (new Document("/src/A.cs"), new Document("/src/B.cs"));
      ExtendedSequencePoint Extended(IManagedSequencePoint point, params int[] offsets) =>
        ExtendedSequencePoint.Create(point, offsets.Select(offset => ExtendedInstruction.Create(new Instruction(offset, ILOpCode.Nop), new Instruction(offset, ILOpCode.Nop))).ToList());

      var composite = new CompositeSequencePoint(Extended(new Point(document, 8, 0xFEEFEE, 0, 0xFEEFEE, 0, true), 8));
      composite.MergeSequencePoint(Extended(new Point(document, 4, 10, 5, 10, 20), 6, 4));
      composite.MergeSequencePoint(Extended(new Point(document, 2, 9, 9, 11, 3), 2));
      composite.MergeSequencePoint(Extended(new Point(document, 1, 0xFEEFEE, 0, 0xFEEFEE, 0, true), 1));

      // The composite is not hidden once it holds visible points. The instructions it expects are
      // 2, 4, 6 and 8 in offset order, without the instruction at offset 1 from the last hidden
      // point.
      Assert.False(composite.IsHidden);
      Assert.Equal((9, 9, 11, 3, 2), (composite.StartLine, composite.StartColumn, composite.EndLine, composite.EndColumn, composite.Offset));
      Assert.Equal(new[] {2, 4, 6, 8}, composite.Instructions.Select(instruction => instruction.Instruction.Offset));
      // Merging a point from a different document throws.
      Assert.Throws<InvalidOperationException>(() => composite.MergeSequencePoint(Extended(new Point(other, 3, 1, 1, 1, 2), 3)));
    }

    /// <summary>
    /// Sets either a target token or a target type string. Namespace and alias are always null.
    /// </summary>
    private class Import : IManagedImport
    {
      public MetadataToken TargetTypeToken { get; init; }
      public string TargetTypeString { get; init; }
      public string TargetNamespace => null;
      public string Alias => null;
    }

    [Fact]
    public void AnImportResolvesToTheTypeOfTheTarget()
    {
      var assembly = MetadataLoader.LoadFrom(FileSystemPath.Parse(Target.Compile()));
      var worker = assembly.Internals.GetTypeFromQualifiedName("Target.Worker", false);

      // An import resolves by type token or by qualified name. With neither set, or with a
      // MethodDef-table token (0x06), TryResolveType gives NullType.Instance.
      Assert.Equal("Target.Worker", new Import {TargetTypeToken = worker.Token}.TryResolveType(assembly).FullyQualifiedName);
      Assert.Equal(worker.Token, new Import {TargetTypeString = "Target.Worker"}.TryResolveType(assembly).Token);
      Assert.Same(NullType.Instance, new Import().TryResolveType(assembly));
      Assert.Same(NullType.Instance, new Import {TargetTypeToken = new MetadataToken(0x06000001)}.TryResolveType(assembly));
    }

    [Fact]
    public void TheMvidAndACompilerReferenceComeFromTheAssemblyFile()
    {
      var dll = Target.Compile();
      using var reader = new System.Reflection.PortableExecutable.PEReader(File.OpenRead(dll));
      var metadata = reader.GetMetadataReader();
      // ReadMvid returns the Mvid GUID of the module definition. TryReadMvid gives Guid.Empty for
      // a file that does not exist.
      Assert.Equal(metadata.GetGuid(metadata.GetModuleDefinition().Mvid), MetadataUtil.ReadMvid(dll));
      Assert.Equal(Guid.Empty, MetadataUtil.TryReadMvid(dll + ".missing"));

      using var lifetime = new LifetimeDefinition();
      // Asking the cache twice for one path yields the same metadata id. A missing file yields
      // null.
      var cache = new RoslynMetadataReferenceCache(lifetime.Lifetime);
      var reference = cache.GetMetadataReference(lifetime.Lifetime, FileSystemPath.Parse(dll));
      Assert.Equal("Target, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", reference.Display);
      Assert.Equal(dll, reference.FilePath);
      Assert.Equal(reference.GetMetadataId(), cache.GetMetadataReference(lifetime.Lifetime, FileSystemPath.Parse(dll)).GetMetadataId());
      Assert.Null(cache.GetMetadataReference(lifetime.Lifetime, FileSystemPath.Parse(dll + ".missing")));
    }

    [Fact]
    public void APathMapIsTheTextOnEitherSideOfTheFirstEqualsSign()
    {
      // Only the first '=' splits the text, so the value keeps any further '='. Text without '=',
      // or blank text, gives an empty map.
      Assert.Equal(("/build/src", "/home/me/src=x"), (PathMap.TryParse("/build/src=/home/me/src=x").Key, PathMap.TryParse("/build/src=/home/me/src=x").Value));
      Assert.True(PathMap.TryParse("no map").IsEmpty);
      Assert.True(PathMap.TryParse("  ").IsEmpty);
    }
  }
}
