// Stand-in for the IDE platform's runtime platform detection (JetBrains.Util.PlatformUtil)
using System.Runtime.InteropServices;

namespace JetBrains.Util
{
  public static class PlatformUtil
  {
    public enum Platform
    {
      Windows,
      MacOsX,
      Linux,
      Unknown
    }

    public static Platform RuntimePlatform =>
      RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Platform.Windows :
      RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Platform.MacOsX :
      RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Platform.Linux : Platform.Unknown;

    public static bool IsRunningUnderWindows => RuntimePlatform == Platform.Windows;
  }
}
