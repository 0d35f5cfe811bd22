/*
 * Per-module data and the user-code test built on it. CorAppDomainsInfo lazily builds, under a
 * lock, one record per module object: the MVID from the session's metadata storage and a symbol
 * reader over the portable PDB next to the module file. CorExternalCodeInfoProvider reduces frames
 * and types to their module. A module counts as user code exactly when the session has a symbol
 * reader for it. Its assembly name comes from the metadata storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using Microsoft.DiaSymReader.PortablePdb;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// The debuggee's modules as the session knows them: each module's MVID and the reader of its symbols.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAppDomainsInfo
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly CorDebuggerSession mySession;
    /// <summary>
    /// Keyed by the module object. Nothing in this class removes entries, so a record lives as long
    /// as the component.
    /// </summary>
    private readonly Dictionary<ICorDebugModule, CorModuleInfo> myModules = new Dictionary<ICorDebugModule, CorModuleInfo>();

    public CorAppDomainsInfo(Lifetime lifetime, ILogger logger, CorDebuggerSession session)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySession = session;
    }

    public CorModuleInfo GetOrCreateModuleInfo(ICorDebugModule module)
    {
      lock (myModules)
      {
        // The MVID falls back to Guid.Empty when the storage has no metadata or assembly for the
        // module. CreateReader runs inside the lock, so opening a PDB holds up other callers for
        // that time.
        if (!myModules.TryGetValue(module, out var info))
          myModules[module] = info = new CorModuleInfo(mySession.MetadataStorage.GetModuleMetadata(module)?.MetadataAssembly?.Mvid ?? Guid.Empty, CreateReader(module));
        return info;
      }
    }

    /// <summary>
    /// The portable PDB beside the module's file; none when there is no such file.
    /// </summary>
    [CanBeNull]
    private IManagedSymbolReader CreateReader(ICorDebugModule module)
    {
      var modulePath = module.GetName();
      // Only the extension changes: Lib.dll in a folder gives Lib.pdb in the same folder.
      var pdbPath = Path.ChangeExtension(modulePath, ".pdb");
      if (!File.Exists(pdbPath))
        return null;
      try
      {
        // The reader is built for the portable PDB format only.
        return SymManagedReader.Create(new PortablePdbSymReader(File.OpenRead(pdbPath)), new PathResolutionManager(), DebugInfoType.PortablePdb, () => null,
          myLifetime, myLogger, new SymbolModule(modulePath));
      }
      catch (Exception e)
      {
        // A failure is logged and treated like a missing PDB, so the module then counts as
        // external code.
        myLogger.Warn(e, ExceptionOrigin.OuterWorld, $"Failed to read the symbols of {modulePath}");
        return null;
      }
    }

    private class SymbolModule : ISymbolModuleInfo
    {
      public SymbolModule(string path)
      {
        ModulePath = path;
      }

      public string ModulePath { get; }
    }

    public class CorModuleInfo
    {
      public CorModuleInfo(Guid mvid, [CanBeNull] IManagedSymbolReader reader)
      {
        Mvid = mvid;
        Reader = reader;
      }

      public Guid Mvid { get; }
      [CanBeNull] public IManagedSymbolReader Reader { get; }
    }
  }

  /// <summary>
  /// Tells user code from external code for the debuggee's frames and types, by the assemblies they come from.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorExternalCodeInfoProvider : ExternalCodeInfoProvider<ICorDebugFrame, ICorDebugType>
  {
    private readonly CorDebuggerSession mySession;

    public CorExternalCodeInfoProvider(IEnumerable<ICustomExternalCodeInfoProvider> providers, ILogger logger, CorDebuggerSession session)
      : base(providers, logger)
    {
      mySession = session;
    }

    /// <summary>
    /// A frame with no function or no module is reported as not user code.
    /// </summary>
    protected override bool IsJustMyCode(ICorDebugFrame frame) => frame.GetFunctionSafe()?.GetModule() is { } module && IsJustMyCode(module);

    protected override AssemblyNameInfo GetAssemblyInfo(ICorDebugFrame frame) =>
      frame.GetFunctionSafe()?.GetModule() is { } module ? GetAssemblyInfo(module) : null;

    protected override bool IsJustMyCode(ICorDebugType type) => type.GetClass()?.GetModule() is { } module && IsJustMyCode(module);

    protected override AssemblyNameInfo GetAssemblyInfo(ICorDebugType type) => type.GetClass()?.GetModule() is { } module ? GetAssemblyInfo(module) : null;

    /// <summary>
    /// True exactly when a PDB was found beside the module and opened without error.
    /// </summary>
    private bool IsJustMyCode(ICorDebugModule module) => mySession.GetReaderForModule(module) != null;

    [CanBeNull]
    private AssemblyNameInfo GetAssemblyInfo(ICorDebugModule module) =>
      mySession.MetadataStorage.GetModuleMetadata(module)?.MetadataAssembly?.AssemblyName;
  }
}
