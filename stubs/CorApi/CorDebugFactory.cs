// Stand-in for the runtime debugging interfaces' entry points (JetBrains.Debugger.CorApi.ComInterop.CorDebugFactory, Pinvoke.DbgShimInterop):
// the CLR versions a process or file names are read for real; creating the Windows debugging objects fails clearly.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static unsafe class CorDebugFactory
  {
    public static IList<string> GetProcessLoadedRuntimeVersions(void* processHandle, uint processId)
    {
      var versions = new List<string>();
      foreach (ProcessModule module in Process.GetProcessById((int) processId).Modules)
        if (module.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase))
          versions.Add("v" + FileVersionInfo.GetVersionInfo(module.FileName).FileVersion);
      return versions;
    }

    public static IList<string> GetProcessLoadedRuntimeVersions(uint processId, out IntPtr processHandle)
    {
      processHandle = Process.GetProcessById((int) processId).Handle;
      return GetProcessLoadedRuntimeVersions((void*) processHandle, processId);
    }

    /// <summary>
    /// The runtime version an executable was built for, read from its metadata.
    /// </summary>
    public static string GetDebuggerVersionFromFile(FileSystemPath path)
    {
      using var reader = new PEReader(File.OpenRead(path.FullPath));
      return System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(reader).MetadataVersion;
    }

    public static IEnumerable<string> GetInstalledRuntimeVersions() =>
      throw new PlatformNotSupportedException("The installed .NET Framework runtimes are listed by the Windows shim");

    public static ICorDebug CreateFromDebuggeeVersion(string version) =>
      throw new PlatformNotSupportedException($"The ICorDebug of runtime {version} is created by the Windows shim");
  }

  public class ICorDebug : CorDebugObject
  {
    internal ICorDebug(object native) : base(native)
    {
    }

    /// <summary>
    /// The process the debugger runs in is the one it can debug; other processes are debugged through the Windows runtime.
    /// </summary>
    public int DebugActiveProcess(uint processId, bool win32Attach, out ICorDebugProcess process)
    {
      process = processId == (uint) Environment.ProcessId ? ICorDebugProcess.Current : null;
      return process == null ? HResult.E_NOTIMPL : HResult.S_OK;
    }

    /// <summary>
    /// Starting a program under the debugger is done by the Windows runtime.
    /// </summary>
    public int CreateProcess(string applicationName, string commandLine, string currentDirectory, IDictionary<string, string> environment, bool redirectOutput,
      out ICorDebugProcess process)
    {
      process = null;
      return HResult.E_NOTIMPL;
    }
  }

  public class IMetaDataImport : CorDebugObject
  {
    internal IMetaDataImport(object native) : base(native)
    {
    }
  }

  public class IMetaDataTables2 : CorDebugObject
  {
    internal IMetaDataTables2(object native) : base(native)
    {
    }

    /// <summary>
    /// The module's metadata where the runtime keeps it in memory.
    /// </summary>
    public unsafe int GetMetaDataStorage(out IntPtr storage, out uint size)
    {
      var loaded = System.Reflection.Metadata.AssemblyExtensions.TryGetRawMetadata(((System.Reflection.Module) Native).Assembly, out var blob, out var length);
      storage = loaded ? (IntPtr) blob : IntPtr.Zero;
      size = loaded ? (uint) length : 0;
      return loaded ? HResult.S_OK : HResult.E_FAIL;
    }
  }
}

namespace JetBrains.Debugger.CorApi.Pinvoke
{
  /// <summary>
  /// The runtime's debugging shim library, loaded for the lifetime.
  /// </summary>
  public class DbgShimInterop
  {
    public DbgShimInterop(Lifetime lifetime, FileSystemPath path)
    {
      Handle = NativeLibrary.Load(path.FullPath);
      lifetime.OnTermination(() => NativeLibrary.Free(Handle));
    }

    public IntPtr Handle { get; }

    /// <summary>
    /// The runtime modules the process has loaded: none until its runtime has started.
    /// </summary>
    public int EnumerateCLRs(uint processId, out string[] runtimeModules)
    {
      try
      {
        runtimeModules = System.Diagnostics.Process.GetProcessById((int) processId).Modules.Cast<System.Diagnostics.ProcessModule>()
          .Where(module => module.ModuleName is "coreclr.dll" or "libcoreclr.so" or "libcoreclr.dylib").Select(module => module.FileName).ToArray();
        return 0;
      }
      catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
      {
        runtimeModules = new string[0];
        return e.HResult;
      }
    }

    /// <summary>
    /// The debugger object for a runtime the process has loaded; only the runtime of the debugger's own process can be debugged in-process.
    /// </summary>
    public int CreateDebuggingInterface(uint processId, string runtimeModule, out ICorDebug corDebug)
    {
      corDebug = processId == (uint) Environment.ProcessId ? new ICorDebug(ProcessState.Instance) : null;
      return corDebug == null ? HResult.E_NOTIMPL : HResult.S_OK;
    }
  }
}

namespace JetBrains.Debugger.CorApi.Pinvoke.Enums { internal static class NamespaceAnchor { } }
namespace JetBrains.Debugger.CorApi.ExternalValues { internal static class NamespaceAnchor { } }
