/*
 * Detects Razor files by a case-sensitive ".cshtml" suffix on a string, a symbol URL's origin URL
 * or a user debug path, so ".CSHTML" does not match.
 */
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using JetBrains.Annotations;

namespace Mono.Debugging.Win32.Utils
{
  internal static class RazorPathResolverUtil
  {
    public const string RazorExtension = ".cshtml";
    
    public static bool IsRazorFile([NotNull] this string url)
    {
      return url.EndsWith(RazorExtension);
    }

    public static bool IsRazorFile([NotNull] this ISymbolUrl url)
    {
      return IsRazorFile(url.OriginUrl);
    }

    public static bool IsRazorFile([NotNull] this IUserDebugPath path)
    {
      return IsRazorFile(path.Path);
    }
  }
}
