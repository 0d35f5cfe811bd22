/*
 * Gives symbol readers a shared front: methods are read once per token through the subclass's
 * GetMethodImpl and kept in a concurrent cache until Reset empties it. A user's path is turned
 * into a document by scanning the document names taken at construction. The other lookups pass
 * straight to abstract Impl methods, which do the actual reading.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols
{
  /// <summary>
  /// The common part of the symbol readers: methods kept by token, documents found by the user's path, a reset after an edit.
  /// Subclasses read the symbols themselves.
  /// </summary>
  public abstract class ManagedSymbolReaderBase : IManagedSymbolReader
  {
    private readonly IReadOnlyList<string> myDocumentNames;
    /// <summary>
    /// Keyed by metadata token. A null from GetMethodImpl is stored too, so a token with no method
    /// is not read again until Reset.
    /// </summary>
    private readonly ConcurrentDictionary<uint, IManagedSymbolMethod> myMethods = new ConcurrentDictionary<uint, IManagedSymbolMethod>();

    protected ManagedSymbolReaderBase(ILogger logger, IEnumerable<string> documentNames, IPathResolutionManager pathResolutionManager, ISymbolModuleInfo moduleInfo,
      Lifetime lifetime, SymbolsType symbolsType)
    {
      Logger = logger;
      // Copied once, so a lazy sequence is enumerated only here and later changes to it are not
      // seen.
      myDocumentNames = documentNames.ToList();
      PathResolutionManager = pathResolutionManager;
      ModuleInfo = moduleInfo;
      Lifetime = lifetime;
      SymbolsType = symbolsType;
    }

    public ILogger Logger { get; }
    public IPathResolutionManager PathResolutionManager { get; }
    public ISymbolModuleInfo ModuleInfo { get; }
    public Lifetime Lifetime { get; }
    public SymbolsType SymbolsType { get; }

    protected virtual void Reset() => myMethods.Clear();

    /// <summary>
    /// GetOrAdd may run GetMethodImpl more than once for one token when threads race, but only one
    /// result is kept and returned to every caller.
    /// </summary>
    public IManagedSymbolMethod GetMethod(uint token) => myMethods.GetOrAdd(token, GetMethodImpl);

    public IManagedSymbolDocument GetDocument(ISymbolUrl url) => GetDocumentImpl(url);

    /// <summary>
    /// The document of the symbols whose name is the user's path.
    /// </summary>
    public IManagedSymbolDocument GetDocument(IUserDebugPath userPath)
    {
      // Names are tried in construction order and the first match wins. When no name matches, null
      // is returned without asking the subclass.
      var name = myDocumentNames.FirstOrDefault(documentName => PathResolutionManager.Matches(PathResolutionManager.CreateSymbolUrl(documentName), userPath));
      return name == null ? null : GetDocumentImpl(PathResolutionManager.CreateSymbolUrl(name));
    }

    public IReadOnlyList<IManagedSymbolDocument> GetDocuments() => GetDocumentsImpl();

    public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader => TryGetUnmanagedReaderImpl<T>();

    public abstract bool TryUpdateReader(EnCDelta enCDelta);

    [CanBeNull] protected abstract IManagedSymbolDocument GetDocumentImpl([NotNull] ISymbolUrl url);
    [CanBeNull] protected abstract IManagedSymbolMethod GetMethodImpl(uint token);
    protected abstract IReadOnlyList<IManagedSymbolDocument> GetDocumentsImpl();
    [CanBeNull] protected abstract T TryGetUnmanagedReaderImpl<T>() where T : class, ISymUnmanagedReader;
  }
}
