/*
 * Reads and caches the metadata of debuggee modules, once per module. The cache is keyed by the
 * comparer a derived class supplies. A module is read from its file when its path names an
 * existing file, and otherwise from the bytes a derived class reads out of the debuggee's memory.
 * Lookups take the write lock, so the read and the store happen as one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// A module's metadata as read from the debuggee: the bytes, and whether they are a whole assembly image.
  /// </summary>
  public class MetadataHolder
  {
    public MetadataHolder(byte[] bytes, bool isFullAssembly)
    {
      Bytes = bytes;
      IsFullAssembly = isFullAssembly;
    }

    public byte[] Bytes { get; }
    public bool IsFullAssembly { get; }
  }

  public interface IModuleMetadataStorage
  {
  }

  /// <summary>
  /// The metadata of the debuggee's modules, each read once: from the module's file when it is there, else from the
  /// debuggee's memory.
  /// </summary>
  public abstract class MetadataStorage<TModule> where TModule : class
  {
    private readonly Dictionary<TModule, DebuggerModuleMetadata> myModules;

    protected MetadataStorage(ILogger logger, Lifetime lifetime, IEqualityComparer<TModule> comparer, CorDebuggerSession session)
    {
      Logger = logger;
      Lifetime = lifetime;
      myModules = new Dictionary<TModule, DebuggerModuleMetadata>(comparer);
    }

    protected ILogger Logger { get; }
    protected Lifetime Lifetime { get; }
    /// <summary>
    /// The lock allows recursion, so code that already holds it can take it again.
    /// </summary>
    protected ReaderWriterLockSlim MetadataLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    protected abstract string GetModulePathImpl(TModule module);
    protected abstract MetadataToken GetModuleMetadataTokenImpl(TModule module);
    protected abstract MetadataHolder GetMetadataFromMemoryImpl(TModule module);

    [CanBeNull]
    public DebuggerModuleMetadata GetModuleMetadata(TModule module)
    {
      // Once the lifetime has ended nothing is read, and null is returned.
      if (!Lifetime.IsAlive)
        return null;
      using (MetadataLock.UsingWriteLock())
        return GetOrCreateMetadataAssembly(module);
    }

    /// <summary>
    /// Caller holds the write lock.
    /// </summary>
    [CanBeNull]
    protected DebuggerModuleMetadata GetOrCreateMetadataAssembly(TModule module)
    {
      // A cached entry, even a null one, is returned as it is.
      if (myModules.TryGetValue(module, out var metadata))
        return metadata;
      try
      {
        var path = GetModulePathImpl(module);
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
          var file = FileSystemPath.Parse(path);
          // A file on disk is taken as a whole assembly image, and its path is kept.
          metadata = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(file), File.ReadAllBytes(path), true, file);
        }
        else
        {
          var holder = GetMetadataFromMemoryImpl(module);
          // From memory, the holder tells whether the bytes are a whole image or metadata alone;
          // no path is kept.
          metadata = new DebuggerModuleMetadata(MetadataLoader.Load(holder.Bytes), holder.Bytes, holder.IsFullAssembly, null);
        }
      }
      catch (Exception e)
      {
        Logger.Warn(e, ExceptionOrigin.OuterWorld, $"Failed to read the metadata of {GetModulePathImpl(module)}");
        metadata = null;
      }

      // A failed read is stored as null too, so that module is not read again.
      myModules[module] = metadata;
      return metadata;
    }
  }
}
