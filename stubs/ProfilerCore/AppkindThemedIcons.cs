// Stand-in for the profiler's application kind icons (JetBrains.Profiler.Windows.Resources.AppkindThemedIcons)
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.Windows.Resources
{
  public static class AppkindThemedIcons
  {
    public static class AnyDotNet { public static readonly IconId Id = new IconId("AnyDotNet"); }
    public static class AnyDotNetMin { public static readonly IconId Id = new IconId("AnyDotNetMin"); }
    public static class CoreclrMin { public static readonly IconId Id = new IconId("CoreclrMin"); }
    public static class Iis { public static readonly IconId Id = new IconId("Iis"); }
    public static class IisExpress { public static readonly IconId Id = new IconId("IisExpress"); }
    public static class IisExpressMin { public static readonly IconId Id = new IconId("IisExpressMin"); }
    public static class IisMin { public static readonly IconId Id = new IconId("IisMin"); }
    public static class MetroApp { public static readonly IconId Id = new IconId("MetroApp"); }
    public static class MetroMin { public static readonly IconId Id = new IconId("MetroMin"); }
    public static class MonoApp { public static readonly IconId Id = new IconId("MonoApp"); }
    public static class MonoAppMin { public static readonly IconId Id = new IconId("MonoAppMin"); }
    public static class Obsolete { public static readonly IconId Id = new IconId("Obsolete"); }
    public static class ObsoleteMin { public static readonly IconId Id = new IconId("ObsoleteMin"); }
    public static class RemoteAnyDotNet { public static readonly IconId Id = new IconId("RemoteAnyDotNet"); }
    public static class RemoteAnyDotNetMin { public static readonly IconId Id = new IconId("RemoteAnyDotNetMin"); }
    public static class RemoteCoreclrMin { public static readonly IconId Id = new IconId("RemoteCoreclrMin"); }
    public static class RemoteIis { public static readonly IconId Id = new IconId("RemoteIis"); }
    public static class RemoteIisExpress { public static readonly IconId Id = new IconId("RemoteIisExpress"); }
    public static class RemoteIisExpressMin { public static readonly IconId Id = new IconId("RemoteIisExpressMin"); }
    public static class RemoteIisMin { public static readonly IconId Id = new IconId("RemoteIisMin"); }
    public static class RemoteMetroApp { public static readonly IconId Id = new IconId("RemoteMetroApp"); }
    public static class RemoteMetroMin { public static readonly IconId Id = new IconId("RemoteMetroMin"); }
    public static class RemoteMonoApp { public static readonly IconId Id = new IconId("RemoteMonoApp"); }
    public static class RemoteMonoAppMin { public static readonly IconId Id = new IconId("RemoteMonoAppMin"); }
    public static class RemoteStandaloneApp { public static readonly IconId Id = new IconId("RemoteStandaloneApp"); }
    public static class RemoteStandaloneMin { public static readonly IconId Id = new IconId("RemoteStandaloneMin"); }
    public static class RemoteUnityApp { public static readonly IconId Id = new IconId("RemoteUnityApp"); }
    public static class RemoteUnityAppMin { public static readonly IconId Id = new IconId("RemoteUnityAppMin"); }
    public static class RemoteWcfMin { public static readonly IconId Id = new IconId("RemoteWcfMin"); }
    public static class RemoteWcfServiceApp { public static readonly IconId Id = new IconId("RemoteWcfServiceApp"); }
    public static class RemoteWindowsService { public static readonly IconId Id = new IconId("RemoteWindowsService"); }
    public static class RemoteWindowsServiceMin { public static readonly IconId Id = new IconId("RemoteWindowsServiceMin"); }
    public static class StandaloneApp { public static readonly IconId Id = new IconId("StandaloneApp"); }
    public static class StandaloneMin { public static readonly IconId Id = new IconId("StandaloneMin"); }
    public static class UnitTest { public static readonly IconId Id = new IconId("UnitTest"); }
    public static class UnitTestMin { public static readonly IconId Id = new IconId("UnitTestMin"); }
    public static class UnityApp { public static readonly IconId Id = new IconId("UnityApp"); }
    public static class UnityAppMin { public static readonly IconId Id = new IconId("UnityAppMin"); }
    public static class WcfMin { public static readonly IconId Id = new IconId("WcfMin"); }
    public static class WcfServiceApp { public static readonly IconId Id = new IconId("WcfServiceApp"); }
    public static class WindowsService { public static readonly IconId Id = new IconId("WindowsService"); }
    public static class WindowsServiceMin { public static readonly IconId Id = new IconId("WindowsServiceMin"); }
  }
}
