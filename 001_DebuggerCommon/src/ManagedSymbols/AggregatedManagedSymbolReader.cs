/*
 * Presents several symbol readers as one. Each single-result lookup asks the readers in list order
 * and returns the first non-null answer. Document listing merges every reader's documents and
 * keeps one per Url. The readers are held by reference and consulted on every call, with no
 * caching.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols
{
  public class AggregatedManagedSymbolReader : IManagedSymbolReader
  {
    public SymbolsType SymbolsType { get; }


    public AggregatedManagedSymbolReader(IPathResolutionManager pathResolutionManager,
      IReadOnlyList<IManagedSymbolReader> readers)
    {
      // SymbolsType comes from the last reader, so the list must not be empty; Last() throws on an
      // empty list.
      SymbolsType = readers.Last().SymbolsType;
      PathResolutionManager = pathResolutionManager;
      myReaders = readers;
    }


    public IManagedSymbolMethod GetMethod(uint token) =>
      myReaders.Select(reader => reader.GetMethod(token)).FirstNotNull();

    public IManagedSymbolDocument GetDocument(ISymbolUrl url) =>
      myReaders.Select(reader => reader.GetDocument(url)).FirstNotNull();

    public IManagedSymbolDocument GetDocument(IUserDebugPath userPath) =>
      myReaders.Select(reader => reader.GetDocument(userPath)).FirstNotNull();

    public IReadOnlyList<IManagedSymbolDocument> GetDocuments() =>
      myReaders.SelectMany(reader => reader.GetDocuments()).Distinct(x => x.Url).ToList();

    public IPathResolutionManager PathResolutionManager { get; }


    public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader =>
      myReaders.Select(reader => reader.TryGetUnmanagedReader<T>()).FirstNotNull();

    /// <summary>
    /// Any stops at the first reader that accepts the delta, so later readers are not offered it.
    /// </summary>
    public bool TryUpdateReader(EnCDelta enCDelta) => myReaders.Any(reader => reader.TryUpdateReader(enCDelta));


    private readonly IReadOnlyList<IManagedSymbolReader> myReaders;
  }
}
