/*
 * Supplies metadata for debuggee modules, reading it from the runtime's in-memory copy through
 * ICorDebug. It caches, per module, a table of that module's extension methods. Each table is
 * built on first request under the shared metadata lock. Each build also adds the methods'
 * namespaces to its app domain's set, so the namespaces an app domain reports grow as more of its
 * modules' tables are built.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Core;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;
using Mono.Debugging.Tools;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.Convert;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class ModuleMetadataStorage : MetadataStorage<ICorDebugModule>, IModuleMetadataStorage
  {
    /// <summary>
    /// Per-module cache of built tables. A module whose metadata was unavailable is stored with a
    /// null table.
    /// </summary>
    private readonly Dictionary<ICorDebugModule, MethodTable> myMethodTables = new Dictionary<ICorDebugModule, MethodTable>();
    /// <summary>
    /// Namespaces of the extension methods seen so far, accumulated across all modules of an app
    /// domain and changed only under the write lock.
    /// </summary>
    private readonly Dictionary<ICorDebugAppDomain, HashSet<String>> myAppDomainExMethodNamespaces = new Dictionary<ICorDebugAppDomain, HashSet<string>>();

    public ModuleMetadataStorage([NotNull] ILogger logger, Lifetime lifetime, CorDebuggerSession session)
        : base(logger, lifetime, EqualityComparer<ICorDebugModule>.Default, session)
    {
    }

    protected override string GetModulePathImpl(ICorDebugModule module)
    {
      return module.GetName();
    }

    protected override MetadataToken GetModuleMetadataTokenImpl(ICorDebugModule module)
    {
      return CorMetadataUtil.GetMetadataToken(module);
    }

    /// <summary>
    /// Copies the module's metadata blob out of the runtime's native storage into a managed byte
    /// array, so the returned holder owns its own copy of the bytes.
    /// </summary>
    protected override MetadataHolder GetMetadataFromMemoryImpl(ICorDebugModule module)
    {
      var metaDataTables = module.GetMetadataInterface<IMetaDataTables2>();
      IntPtr storageHandle;
      uint sizeInBytes;
      HResultsEx.AssertSucceeded(metaDataTables.GetMetaDataStorage(out storageHandle, out sizeInBytes),
          "metaDataTables.GetMetaDataStorage");
      var rawMetadata = new byte[sizeInBytes];
      System.Runtime.InteropServices.Marshal.Copy(storageHandle, rawMetadata, 0, (int) sizeInBytes);

      return new MetadataHolder(rawMetadata, false);
    }
    
    [CanBeNull]
    public IMetadataAssemblyInternals GetMetadataForModule(ICorDebugModule module)
    {
        
        return GetModuleMetadata(module)?.MetadataAssembly?.Internals;
    }

    /// <summary>
    /// Returns a copy of the app domain's set as it stands, since later table builds keep adding to
    /// the set itself; null once the lifetime has ended.
    /// </summary>
    [CanBeNull]
    public ISet<string> GetExtensionMethodNamespacesForAppDomain(ICorDebugAppDomain appDomain)
    {
      if (!Lifetime.IsAlive)
      {
        Logger.Error("Called GetMetadataForModule, but ModuleMetadataStorage lifetime already terminated");
        return null;
      }

      // This takes a write lock rather than a read lock because the lookup may insert a new empty
      // set for an app domain not seen before.
      using (MetadataLock.UsingWriteLock())
      {
        return new HashSet<string>(GetOrCreateExMethodNamespacesForAppDomain(appDomain));
      }
    }

    [CanBeNull]
    public MethodTable GetMethodTableForModule(ICorDebugModule module)
    {
      if (!Lifetime.IsAlive)
      {
        Logger.Error("Called GetMetadataForModule, but ModuleMetadataStorage lifetime already terminated");
        return null;
      }

      // Fast path: a cached table, including a cached null, is returned while holding only the
      // read lock.
      using (MetadataLock.UsingReadLock())
      {
        MethodTable extensionTableForModule;
        if (myMethodTables.TryGetValue(module, out extensionTableForModule))
        {
          return extensionTableForModule;
        }
      }

      // The read lock is released before the write lock is taken, not upgraded, so another thread
      // can slip in between the two.
      using (MetadataLock.UsingWriteLock())
      {
        //check cache again, maybe it has been already built by another thread
        MethodTable extensionTableForModule;
        if (myMethodTables.TryGetValue(module, out extensionTableForModule))
        {
          return extensionTableForModule;
        }

        Logger.Trace(
            "Extensions table for module " + module.GetName() +
            " not found in cache. Trying to build");

        MethodTable result = null;
        var moduleMetadata = base.GetOrCreateMetadataAssembly(module);

        if (moduleMetadata != null)
        {
          result = BuildExtensionsTable(moduleMetadata.MetadataAssembly, module);
        }

        // The result is cached even when null, so a module without metadata is not retried on
        // later calls.
        myMethodTables[module] = result;
        return result;
      }
    }

    /// <summary>
    /// Scans every type for ones that are sealed, abstract and non-generic, which is how C# static
    /// classes appear in metadata and the only kind of type that may declare extension methods.
    /// Each extension method found goes into the table under its name, and its declaring namespace
    /// goes into the app domain's set. This runs only under the write lock.
    /// </summary>
    [CanBeNull]
    private MethodTable BuildExtensionsTable(IMetadataAssembly metadataAssembly, ICorDebugModule module)
    {
      MethodTable result = new MethodTable();
      foreach (var type in metadataAssembly.GetTypes())
      {
        if (type.IsSealed && type.IsAbstract && type.TypeParameters.Length == 0)
        {
          var candidateMethods = type.GetMethods();
          ISet<string> extensionMethodNamespaces =
                GetOrCreateExMethodNamespacesForAppDomain(module.GetAssembly().GetAppDomain());
          foreach (var methodInfo in candidateMethods)
          {
            if (methodInfo.IsExtensionMethod())
            {
              result.ExtensionMethods.Add(methodInfo.Name, methodInfo);
              extensionMethodNamespaces.Add(methodInfo.DeclaringType.NamespaceName);
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Takes no lock itself; both callers already hold the write lock, which is needed because a
    /// missing app domain gets a new empty set inserted and returned.
    /// </summary>
    private ISet<string> GetOrCreateExMethodNamespacesForAppDomain(ICorDebugAppDomain appDomain)
    {
      HashSet<string> result;
      if (myAppDomainExMethodNamespaces.TryGetValue(appDomain, out result))
      {
        return result;
      }

      result = new HashSet<string>();
      myAppDomainExMethodNamespaces[appDomain] = result;
      return result;
    }
  }
}
