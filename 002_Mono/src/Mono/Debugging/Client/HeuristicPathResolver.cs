/*
 * Maps source paths recorded in symbols to paths on the user's machine, by two means. First,
 * document URLs gathered from symbol URLs or from scanned directories are indexed by short name,
 * and GetNearestPath picks among the candidates that share a name. Second, explicit prefix
 * mappings let TryResolve rewrite a symbol path through its deepest mapped ancestor. One
 * reader-writer lock guards the URL cache, the mappings and the set of processed directories.
 * Changed fires after each new mapping is stored.
 */
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;

using Mono.Debugging.Autofac;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Mono.Debugging.Client
{
  [Mono.Debugging.Autofac.DebuggerSessionComponent(typeof(DebuggerType))]
  public class HeuristicPathResolver : ISymbolToUserPathResolver
  {
    [Injected]
    protected internal IDebuggerSession Session { get; set; }

    private readonly ILogger myLogger;
    /// <summary>
    /// Maps each short name to every full document URL seen with it. One short name may map to
    /// several URLs.
    /// </summary>
    private readonly OneToSetMap<ShortName, string> myDocumentInfoCache;
    private readonly HashSet<FileSystemPath> myProcessedDirectories = new();
    private readonly Dictionary<FileSystemPath, FileSystemPath> mySymbolToUserPathMapping;
    private readonly ReaderWriterLockSlim myLock = new();

    public ISignal<Unit> Changed { get; } = new Signal<Unit>();

    public HeuristicPathResolver(ILogger logger)
    {
      myLogger = logger;
      myDocumentInfoCache = new OneToSetMap<ShortName, string>();
      mySymbolToUserPathMapping = new Dictionary<FileSystemPath, FileSystemPath>();
    }

    public string GetNearestPath(string path)
    {
      if (path.IsNullOrWhitespace())
        return null;

      using (myLock.UsingReadLock())
      {
        // Only URLs whose short name equals the one derived from path are compared. When there are
        // none, null is returned without calling the nearest-path helper.
        var paths = myDocumentInfoCache.GetValuesSafe(ShortName.Create(path));
        return paths.IsEmpty() ? null : DebugPathsUtils.GetNearestPath(path, paths);
      }
    }

    public void AddSymbolToUserPathMapping(string symbolPath, string userPath)
    {
      // Both paths are cut down to the prefixes the helper derives from them, and the mapping is
      // keyed on those shortened forms.
      var (shortSymbolPath, shortUserPath) = DebugPathsUtils.GetPrefixMapping(symbolPath, userPath);
      myLogger.Trace($"Path prefix mapping: '{symbolPath}' -> '{shortSymbolPath}', '{userPath}' -> '{shortUserPath}'");
      
      // A later mapping for the same symbol prefix replaces the earlier one.
      using (myLock.UsingWriteLock())
        mySymbolToUserPathMapping[shortSymbolPath] = shortUserPath;
      // Fired after the write lock is released, so a handler that reads from this resolver does
      // not run while the lock is held.
      Changed.Fire();
    }

    public void AddDocumentInfos(IEnumerable<ISymbolUrl> urls)
    {
      if (urls.IsNullOrEmpty())
        return;

      // Materialized before locking, so a lazy sequence is not enumerated while the write lock is
      // held.
      var list = urls.ToList();
      using (myLock.UsingWriteLock())
        AddDocumentInfosNoLock(list);
    }

    private void AddDocumentInfosNoLock(List<string> urls)
    {
      foreach (var url in urls)
        myDocumentInfoCache.Add(ShortName.Create(url), url);
    }

    private void AddDocumentInfosNoLock(List<ISymbolUrl> urls)
    {
      foreach (var url in urls)
        myDocumentInfoCache.Add(url.ShortName, url.OriginUrl);
    }

    public void AddDirectory([NotNull] FileSystemPath directory)
    {
      // A cheap read-locked check comes first. The write-locked Add below repeats it, because
      // another thread may register the same directory between the two locks.
      using (myLock.UsingReadLock())
      {
        if (myProcessedDirectories.Contains(directory))
          return;
      }

      using (myLock.UsingWriteLock())
      {
        // The directory is marked processed before it is scanned, so a scan that fails is not
        // retried on a later call.
        if (!myProcessedDirectories.Add(directory))
          return;
      }
      
      myLogger.Info($"Preprocess directory: {directory}");

      using (myLogger.Verbose().StopwatchCookie($"Preprocess directory: {directory}"))
      {
        try
        {
          // Blocks on the asynchronous scan. The scan runs without the lock, which is taken only
          // to merge the results.
          var urls = 
            ManagedSymbolReaderUtil.GetAllDocumentNamesForDirectoryAsync(directory).Result.ToList();

          using (myLock.UsingWriteLock())
            AddDocumentInfosNoLock(urls);

          myLogger.Verbose($"Read urls count: {urls.Count} for directory: {directory}");
          
        }
        catch (Exception ex)
        {
          myLogger.Warn(ex, "Failed to GetAllSymbolUrlsForDirectory");
        }
      }
    }

    public int Priority => -100;
    /// <summary>
    /// Walks from the full path up through each parent, so the deepest mapped prefix wins. For
    /// example, with C:/build/src mapped to D:/work, C:/build/src/a/b.cs resolves to
    /// D:/work/a/b.cs. Returns null when no ancestor is mapped.
    /// </summary>
    public string TryResolve(ISymbolUrl url)
    {
      // If the URL does not parse to a usable path, the loop condition fails at once and null is
      // returned.
      var path = FileSystemPath.TryParse(url.OriginUrl);
      using (myLock.UsingReadLock())
      {
        for (FileSystemPath parent = path; !parent.IsNullOrEmpty(); parent = parent.Parent)
        {
          if (mySymbolToUserPathMapping.TryGetValue(parent) is { } userPath)
            return (userPath / path.RemovePrefix(parent).FullPath).FullPath;
        }
      }

      return null;
    }
  }
}
