using System;
using System.Linq;
using JetBrains.Lifetimes;
using Microsoft.DiaSymReader;

namespace Debugger.Common.Utils
{
  public static class WithLifetimeEx
  {
    /// <summary>
    /// The object, disposed when the lifetime ends.
    /// </summary>
    public static T WithLifetime<T>(this T disposable, Lifetime lifetime) where T : IDisposable
    {
      lifetime.OnTermination(disposable.Dispose);
      return disposable;
    }
  }

  public static class InteropUtilities
  {
    public static void ThrowExceptionForHR(int hr) => System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
  }

  public class DiaSymReaderException : Exception
  {
    public DiaSymReaderException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// The module whose symbols a reader reads.
  /// </summary>
  public interface ISymbolModuleInfo
  {
    string ModulePath { get; }
  }

  public static class SymUnmanagedMethodEx
  {
    /// <summary>
    /// The documents of the method; a read that fails is tried again up to the given count.
    /// </summary>
    public static ISymUnmanagedDocument[] GetDocumentsForMethodWithRetrying(this ISymUnmanagedMethod method, int retryingCount)
    {
      for (var attempt = 1; ; attempt++)
      {
        try
        {
          return method.GetDocumentsForMethod();
        }
        catch (Exception) when (attempt < retryingCount)
        {
        }
      }
    }
  }
}
