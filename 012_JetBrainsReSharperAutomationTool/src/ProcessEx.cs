/*
 * Reads the full path of a process's main module from an open process handle through
 * GetModuleFileNameExW, reusing one StringBuilder per thread.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  internal static class ProcessEx
  {
    /// <summary>
    /// Being ThreadStatic, each thread lazily gets its own builder, so concurrent callers never
    /// share one buffer.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder ourBuilder;
    
    private const int ModuleNameMaxLength = 1000;
    private static StringBuilder GetBuilder()
    {
      return ourBuilder ??= new StringBuilder(ModuleNameMaxLength);
    }
    
    [CanBeNull]
    public static unsafe string TryGetMainModuleName([NotNull] void* processHandle)
    {
      var stringBuilder = GetBuilder();
      PsApiDll.GetModuleFileNameExW(processHandle, null, stringBuilder, ModuleNameMaxLength);
      var result = stringBuilder.ToString();
      // Clearing after ToString leaves the cached builder empty for the next call on this thread.
      stringBuilder.Clear();
      return result;
    }
  }
}
