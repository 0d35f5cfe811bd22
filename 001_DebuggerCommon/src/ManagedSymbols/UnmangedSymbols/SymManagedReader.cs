/*
 * Adapts an ISymUnmanagedReader5 to the debugger's symbol reader base, building document and
 * method wrappers and caching documents by name and by method token. Create checks the PDB by
 * reading documents and methods up front. It also prepares a lazily built fallback reader, which
 * ReadDocumentsForMethod uses when DiaSymReader fails. TryUpdateReader applies an Edit and
 * Continue delta in three steps: it shifts per-method line offsets from the line edits, resets
 * offsets of updated methods, then feeds the delta PDB to the unmanaged reader and clears the
 * caches. New method wrappers take their starting offset from the recorded map, which Reset does
 * not clear, so offsets outlive the reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using Microsoft.DiaSymReader;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Lifetimes;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols
{
  public class SymManagedReader : ManagedSymbolReaderBase
  {
    private readonly ISymUnmanagedReader5 myReader;
    private IReadOnlyList<IManagedSymbolDocument> myDocuments;
    private readonly Lazy<IManagedSymbolReader> myLazyFallBackReader;

    // Gets documents in method. In one method (int methodToken) usually only one document
    private readonly ConcurrentDictionary<uint, IReadOnlyList<IManagedSymbolDocument>> myDocumentsInMethods;

    // Caches converted documents
    private readonly ConcurrentDictionary<string, SymManagedDocument> myNameToDocuments;
    /// <summary>
    /// Records line offsets by method token for wrappers created later; Reset leaves it intact.
    /// </summary>
    private readonly Dictionary<uint, int> myMethodToLineOffset;
    
    public DebugInfoType Type { get; }
    /// <summary>
    /// Becomes true only after a delta PDB has been applied successfully.
    /// </summary>
    public bool EncApplied { get; private set; }
    
    private SymManagedReader([NotNull] ISymUnmanagedReader5 reader, [NotNull] IPathResolutionManager pathResolutionManager, DebugInfoType type, 
      Lazy<IManagedSymbolReader> lazyFallBackReader, IEnumerable<string> documentNames, Lifetime lifetime, ILogger logger, ISymbolModuleInfo moduleInfo)
      : base(logger, documentNames, pathResolutionManager, moduleInfo, lifetime, type == DebugInfoType.CodeView ? SymbolsType.Pdb : SymbolsType.PdbPortable)
    {
      myReader = reader;
      Type = type;
      myLazyFallBackReader = lazyFallBackReader;
      myDocumentsInMethods = new ConcurrentDictionary<uint, IReadOnlyList<IManagedSymbolDocument>>();
      // Names are compared case-insensitively, so paths differing only in case share one document
      // wrapper.
      myNameToDocuments = new ConcurrentDictionary<string, SymManagedDocument>(StringComparer.InvariantCultureIgnoreCase);
      myMethodToLineOffset = new Dictionary<uint, int>();
    }

    [NotNull]
    public static SymManagedReader Create([NotNull] ISymUnmanagedReader5 reader, [NotNull] IPathResolutionManager pathConverter,
      DebugInfoType type, Func<IManagedSymbolReader> fallBackReaderFactory, Lifetime lifetime, ILogger logger, ISymbolModuleInfo moduleInfo)
    {
      var documents = reader.GetDocuments();
      // A PDB with no documents is rejected, so a reader always has at least one document to query
      // methods from.
      if (documents.IsEmpty())
      {
        throw new DiaSymReaderException("Documents is empty");
      }

      IEnumerable<string> names;
      try
      {
        // Have to get methods right here. DiaSymReader can throw InsufficientMemoryException when trying to get methods on another thread
        // Reproduces During projection or ToString() evaluation
        var methods = reader.GetMethodsInDocument(documents.First());
      }
      catch (Exception e)
      {
        // Any failure while reading methods is rethrown as a DiaSymReaderException that keeps the
        // original as the inner exception.
        throw new DiaSymReaderException("Failed to read pdb using DiaSymReaders", e);
      }

      // The names are a deferred query, so each document's name is read when the base enumerates
      // it.
      names = documents.Select(document => document.GetName());
      // The factory runs on the first TryGetFallBackReader call; if it throws, the error is logged
      // and null is cached, so creation is not retried.
      var lazyFallBackReader = new Lazy<IManagedSymbolReader>(() =>
      {
        try
        {
          return fallBackReaderFactory();
        }
        catch (Exception e)
        {
          logger.Error(e, "Failed to create fallback symbol reader");
          return null;
        }
      });

      return new SymManagedReader(reader, pathConverter, type, lazyFallBackReader, names, lifetime, logger, moduleInfo);
    }

    protected override void Reset()
    {
      // The document caches are cleared so they are rebuilt from the updated symbol store; line
      // offsets are kept.
      base.Reset();
      myNameToDocuments.Clear();
      myDocumentsInMethods.Clear();
      myDocuments = null;
    }

    public override bool TryUpdateReader(EnCDelta enCDelta)
    {
      try
      {
        foreach (var lineEdit in enCDelta.LineEdits)
        {
          var changesManager = LineChangesManager.Create(lineEdit.LineChanges);
          var userDebugPath = PathResolutionManager.CreateUserPathFrom(lineEdit.Path);
          // An edited file with no matching document is logged and skipped, and the other files
          // are still processed.
          var document = GetDocument(userDebugPath);
          if (document == null)
          {
            Logger.Error($"Didn't find document for path:{userDebugPath}");
            continue;
          }

          var symDocument = GetManagedDocument(document.Url);
          var actualMethods = symDocument
            .GetMethodsInternal()
            .ToList();
          // Sorting by start line and column puts a containing method before the methods nested
          // inside it, which the containment chain below relies on.
          var sortedMethods = actualMethods
            .OrderBy(l => l.Coords.StartLine)
            .ThenBy(l => l.Coords.StartColumn)
            .ToList();
          
          SymManagedMethod prevMethod = null;
          foreach (var actualMethod in sortedMethods)
          {
            var methodStartLine = actualMethod.Coords.StartLine;
            if (actualMethod.Coords.IsEmpty)
            {
              // A method with no visible span gets offset 0 and breaks the containment chain.
              myMethodToLineOffset[actualMethod.Token] = 0;
              prevMethod = null;
              continue;
            }

            if (changesManager.TryGetNewLine(methodStartLine, out var newLine))
            {
              var lineOffset = newLine - methodStartLine;
              actualMethod.IncreaseOffset(lineOffset);
              prevMethod = actualMethod;
            }
            else
            {
              if (prevMethod != null && prevMethod.Coords.Contains(actualMethod.Coords))
              {
                // A method whose start line has no mapping but lies inside the last shifted method
                // takes that method's offset; the offset is assigned, not added.
                actualMethod.CurrentLineOffset = prevMethod.CurrentLineOffset;
              }
              else
              {
                // Otherwise the chain ends and the method keeps the offset it already had.
                prevMethod = null;
              }
            }

            // This is recorded so wrappers created after the reset start from the shifted offset.
            myMethodToLineOffset[actualMethod.Token] = actualMethod.CurrentLineOffset;
          }
        }
        
        foreach (var methodToken in enCDelta.PdbDelta.UpdateMethods)
        {
          // Methods the delta recompiled get fresh line data from the delta PDB, so their offset
          // goes back to 0. This runs after the line edits so it overrides them.
          myMethodToLineOffset[(uint)methodToken] = 0;
        }
        
        // This memory stream is unnecessary since we have PdbDelta in memory
        // But `UpdateSymbolStore` throws ArgumentException "Stream doesn't support seek operations" be default 
        var memoryStream = new MemoryStream(enCDelta.PdbDelta.Pdb).WithLifetime(Lifetime);
        myReader.UpdateSymbolStore(memoryStream, null);
        EncApplied = true;
        // Reset comes after the store update so the caches are rebuilt from post-delta symbols. If
        // anything above throws, offsets already written stay in place.
        Reset();
        return true;
      }
      catch (Exception e)
      {
        Logger.Error(e, "Failed to update reader");
        return false;
      }
    }

    protected override IManagedSymbolDocument GetDocumentImpl(ISymbolUrl url)
    {
      return GetManagedDocument(url);
    }

    protected override IManagedSymbolMethod GetMethodImpl(uint token)
    {
      var symUnmanagedMethod = myReader.GetMethod((int) token);
      // A token the symbols do not know gives null instead of a wrapper.
      return symUnmanagedMethod == null ? null : new SymManagedMethod(symUnmanagedMethod, this, GetLineOffsetForMethod(token));
    }

    private int GetLineOffsetForMethod(uint token)
    {
      // Methods never touched by an edit have offset 0.
      return myMethodToLineOffset.TryGetValue(token, out int offset) ? offset : 0;
    }

    protected override IReadOnlyList<IManagedSymbolDocument> GetDocumentsImpl()
    {
      // The document list is built once and reused until Reset.
      return myDocuments ?? (myDocuments = myReader.GetDocuments().Select(x => new SymManagedDocument(x, this)).ToArray());
    }

    protected override T TryGetUnmanagedReaderImpl<T>()
    {
      // Gives null when the unmanaged reader does not implement the requested interface.
      return myReader as T;
    }

    [CanBeNull]
    internal IManagedSymbolReader TryGetFallBackReader()
    {
      return myLazyFallBackReader.Value;
    }

    internal IReadOnlyList<SymManagedMethod> GetMethodsForDocument([NotNull] ISymUnmanagedDocument document)
    {
      // Fresh wrappers are built on each call, not cached, each with the offset recorded for its
      // token.
      return myReader
        .GetMethodsInDocument(document)
        .Select(x => new SymManagedMethod(x, this, GetLineOffsetForMethod((uint) x.GetToken())))
        .ToArray();
    }

    /// <summary>
    /// Gets document(s) which contains this method. Order is not matter
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    internal IReadOnlyList<IManagedSymbolDocument> GetDocumentsForMethod(uint token)
    {
      // The concurrent dictionary keeps one list per token; under contention the read may run more
      // than once, but only one result is stored.
      return myDocumentsInMethods.GetOrAdd(token, ReadDocumentsForMethod);
    }

    internal SymManagedDocument GetManagedDocument(ISymbolUrl symbolUrl)
    {
      // This lookup is keyed by origin URL, while the overload below keys by the unmanaged
      // document name in the same dictionary, so one document may be stored under both keys.
      return myNameToDocuments.GetOrAdd(symbolUrl.OriginUrl, url => GetManagedDocument(myReader.GetDocument(url)));
    }

    /// <summary>
    /// Creates new <see cref="ManagedSymbolDocument"/> or gets it from local store if exists already. Note that it is not thread safe, so can be called twice at the same time(rare case)
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    internal SymManagedDocument GetManagedDocument(ISymUnmanagedDocument document)
    {
      // A document the symbols do not hold gives none.
      if (document == null)
        return null;
      var url = document.GetName();
      return myNameToDocuments.GetOrAdd(url, _ => document == null ? null : new SymManagedDocument(document, this));
    }
    
    private IReadOnlyList<IManagedSymbolDocument> ReadDocumentsForMethod(uint token)
    {
      try
      {
        // Based on experience we should always calculate this on calling thread cause COM object can hang on my thread
        return myReader.GetMethod((int)token)
          .GetDocumentsForMethodWithRetrying(retryingCount: 10)
          .Select(GetManagedDocument)
          .ToArray();
      }
      catch (Exception e)
      {
        Logger.Error(e, $"Failed to get documents for method: {token}. retryingCount=10. Use fallback reader");
        var fallbackReader = TryGetFallBackReader();
        if (fallbackReader == null)
        {
          Logger.Error("Fallback reader is null");
          return EmptyList<IManagedSymbolDocument>.Instance;
        }
        // The fallback is used only after the unmanaged read fails. A missing fallback method, or
        // an absent fallback reader, gives an empty list.
        return fallbackReader.GetMethod(token)?.Documents ?? EmptyList<IManagedSymbolDocument>.Instance;
      }
    }
  }
}
