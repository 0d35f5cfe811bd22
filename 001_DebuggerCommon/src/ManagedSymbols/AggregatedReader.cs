/*
 * Combines a fixed array of symbol readers for lookup only. Methods and documents come from the
 * first reader that returns non-null, and listed documents are merged with duplicates by origin
 * URL dropped. Unmanaged reader access and edit-and-continue updates are not provided by this
 * combination.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols
{
  public class AggregatedReader : IManagedSymbolReader
  {
    public SymbolsType SymbolsType { get; }


    public AggregatedReader(params IManagedSymbolReader[] readers)
    {
      // A null array throws at once, and an empty array throws from First() on the next line, so
      // at least one reader is required. The first reader supplies both path resolution and the
      // symbols type.
      myReaders = readers ?? throw new System.NullReferenceException();
      PathResolutionManager = myReaders.Select(x => x.PathResolutionManager).First();
      SymbolsType = myReaders.Select(x => x.SymbolsType).First();
    }

    public IManagedSymbolMethod GetMethod(uint token) =>
      myReaders.Select(reader => reader.GetMethod(token)).FirstNotNull();

    public IManagedSymbolDocument GetDocument(ISymbolUrl url) =>
      myReaders.Select(reader => reader.GetDocument(url)).FirstNotNull();

    public IManagedSymbolDocument GetDocument(IUserDebugPath userPath) =>
      myReaders.Select(reader => reader.GetDocument(userPath)).FirstNotNull();

    public IReadOnlyList<IManagedSymbolDocument> GetDocuments() =>
      myReaders.SelectMany(x => x.GetDocuments()).Distinct(x => x.Url.OriginUrl).ToList();

    public IPathResolutionManager PathResolutionManager { get; }


    public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader => null;

    public bool TryUpdateReader(EnCDelta enCDelta) => throw new System.NotSupportedException();


    private readonly IManagedSymbolReader[] myReaders;
  }
}
