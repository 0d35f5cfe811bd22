/*
 * Maps an application kind to UI data: a small icon, a large icon, a fixed display label, and the
 * application's own name taken from its options. Both icon methods choose between a local and a
 * remote icon through isRemote. UnitTests and Obsolete have a single icon each, and an unknown
 * kind gives null. The two name methods throw ApplicationException for kinds they do not know.
 * GetAppName reads the Display option and, for Attach, the first Discriminants entry.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Windows.Resources;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class ApplicationKindHelper
  {
    public static IconId GetSmallIcon(ApplicationKind applicationKind, bool isRemote)
    {
      switch (applicationKind)
      {
        case ApplicationKind.AnyProcess:
          // AnyProcess and Attach share one icon pair, so they cannot be told apart by their small
          // icon.
          return !isRemote ? AppkindThemedIcons.AnyDotNetMin.Id : AppkindThemedIcons.RemoteAnyDotNetMin.Id;
        case ApplicationKind.Attach:
          return !isRemote ? AppkindThemedIcons.AnyDotNetMin.Id : AppkindThemedIcons.RemoteAnyDotNetMin.Id;
        case ApplicationKind.CoreClr:
          return !isRemote ? AppkindThemedIcons.CoreclrMin.Id : AppkindThemedIcons.RemoteCoreclrMin.Id;
        case ApplicationKind.IISExpressApp:
          return !isRemote ? AppkindThemedIcons.IisExpressMin.Id : AppkindThemedIcons.RemoteIisExpressMin.Id;
        case ApplicationKind.IISServer:
          return !isRemote ? AppkindThemedIcons.IisMin.Id : AppkindThemedIcons.RemoteIisMin.Id;
        case ApplicationKind.MetroApp:
          return !isRemote ? AppkindThemedIcons.MetroMin.Id : AppkindThemedIcons.RemoteMetroMin.Id;
        case ApplicationKind.StandaloneApp:
          return !isRemote ? AppkindThemedIcons.StandaloneMin.Id : AppkindThemedIcons.RemoteStandaloneMin.Id;
        case ApplicationKind.WcfLibrary:
          return !isRemote ? AppkindThemedIcons.WcfMin.Id : AppkindThemedIcons.RemoteWcfMin.Id;
        case ApplicationKind.WindowsService:
          return !isRemote ? AppkindThemedIcons.WindowsServiceMin.Id : AppkindThemedIcons.RemoteWindowsServiceMin.Id;
        case ApplicationKind.Mono:
          return !isRemote ? AppkindThemedIcons.MonoAppMin.Id : AppkindThemedIcons.RemoteMonoAppMin.Id;
        case ApplicationKind.Unity:
          return !isRemote ? AppkindThemedIcons.UnityAppMin.Id : AppkindThemedIcons.RemoteUnityAppMin.Id;
        case ApplicationKind.UnitTests:
          // UnitTests and Obsolete ignore isRemote and always return the same icon.
          return AppkindThemedIcons.UnitTestMin.Id;
        case ApplicationKind.Obsolete:
          return AppkindThemedIcons.ObsoleteMin.Id;
        default:
          // Returning null instead of throwing means callers must handle a missing icon for kinds
          // not listed here.
          return null;
      }
    }

    public static IconId GetIcon(ApplicationKind applicationKind, bool isRemote)
    {
      switch (applicationKind)
      {
        case ApplicationKind.AnyProcess:
          return !isRemote ? AppkindThemedIcons.AnyDotNet.Id : AppkindThemedIcons.RemoteAnyDotNet.Id;
        case ApplicationKind.Attach:
          return !isRemote ? AppkindThemedIcons.AnyDotNet.Id : AppkindThemedIcons.RemoteAnyDotNet.Id;
        case ApplicationKind.CoreClr:
          // In the large set CoreClr uses the generic .NET icon pair, while the small set gives it
          // its own CoreclrMin icons.
          return !isRemote ? AppkindThemedIcons.AnyDotNet.Id : AppkindThemedIcons.RemoteAnyDotNet.Id;
        case ApplicationKind.IISExpressApp:
          return !isRemote ? AppkindThemedIcons.IisExpress.Id : AppkindThemedIcons.RemoteIisExpress.Id;
        case ApplicationKind.IISServer:
          return !isRemote ? AppkindThemedIcons.Iis.Id : AppkindThemedIcons.RemoteIis.Id;
        case ApplicationKind.MetroApp:
          return !isRemote ? AppkindThemedIcons.MetroApp.Id : AppkindThemedIcons.RemoteMetroApp.Id;
        case ApplicationKind.StandaloneApp:
          return !isRemote ? AppkindThemedIcons.StandaloneApp.Id : AppkindThemedIcons.RemoteStandaloneApp.Id;
        case ApplicationKind.WcfLibrary:
          return !isRemote ? AppkindThemedIcons.WcfServiceApp.Id : AppkindThemedIcons.RemoteWcfServiceApp.Id;
        case ApplicationKind.WindowsService:
          return !isRemote ? AppkindThemedIcons.WindowsService.Id : AppkindThemedIcons.RemoteWindowsService.Id;
        case ApplicationKind.Mono:
          return !isRemote ? AppkindThemedIcons.MonoApp.Id : AppkindThemedIcons.RemoteMonoApp.Id;
        case ApplicationKind.Unity:
          return !isRemote ? AppkindThemedIcons.UnityApp.Id : AppkindThemedIcons.RemoteUnityApp.Id;
        case ApplicationKind.UnitTests:
          return AppkindThemedIcons.UnitTest.Id;
        case ApplicationKind.Obsolete:
          return AppkindThemedIcons.Obsolete.Id;
        default:
          return null;
      }
    }
    
    /// <summary>
    /// Returns a fixed label per kind, independent of any options; unlike the icon methods, an
    /// unknown kind throws here.
    /// </summary>
    public static string GetName(ApplicationKind applicationKind)
    {
      switch (applicationKind)
      {
        case ApplicationKind.StandaloneApp:
          return "Standalone";
        case ApplicationKind.CoreClr:
          return ".NET Core";
        case ApplicationKind.AnyProcess:
          return ".NET process";
        case ApplicationKind.Attach:
          return "Attached process";
        case ApplicationKind.IISExpressApp:
          return "IIS Express";
        case ApplicationKind.IISServer:
          return "IIS Server";
        case ApplicationKind.MetroApp:
          return "Windows Store";
        case ApplicationKind.WcfLibrary:
          return "WCF Library";
        case ApplicationKind.WindowsService:
          return "Windows Service";
        case ApplicationKind.UnitTests:
          return "Unit tests";
        case ApplicationKind.Mono:
          return "Mono";
        case ApplicationKind.Unity:
          return "Unity";
        case ApplicationKind.Obsolete:
          return "No-longer-supported app types";
        default:
          throw new ApplicationException("Unknown app kind");
      }
    }
    
    public static string GetAppName(ApplicationKind applicationKind, ApplicationOptions appOptions)
    {
      switch (applicationKind)
      {
        case ApplicationKind.StandaloneApp:
        case ApplicationKind.CoreClr:
        case ApplicationKind.WcfLibrary:
        case ApplicationKind.Mono:
        case ApplicationKind.Unity:
          // These kinds store a file path in Display.Value, so only the bare file name is kept;
          // for example C:\apps\Foo.exe gives Foo. Display is read here without a null check.
          return Path.GetFileNameWithoutExtension(appOptions.Display.Value);
        case ApplicationKind.IISExpressApp:
          // When the display entry is named Site, its value is already the site name; otherwise
          // the value is a folder path and only its last segment is returned, so C:\sites\Shop
          // gives Shop.
          return appOptions.Display.Name == "Site" ? appOptions.Display.Value : new DirectoryInfo(appOptions.Display.Value).Name;
        case ApplicationKind.Attach:
          // First() throws when Discriminants is empty; the first entry's value is parsed as a
          // path to the attached process.
          var first = FileSystemPath.Parse(appOptions.Discriminants.First().Value);
          // An empty parsed path falls back to the display value, which may be null; otherwise the
          // executable name without its extension is used.
          return first.IsEmpty ? appOptions.Display?.Value : first.NameWithoutExtension;
        case ApplicationKind.MetroApp:
        case ApplicationKind.IISServer:
        case ApplicationKind.WindowsService:
        case ApplicationKind.AnyProcess:
          return appOptions.Display?.Value;
        case ApplicationKind.UnitTests:
          // A missing, empty or whitespace-only display value is replaced by a fixed label, so
          // these two kinds always produce a non-empty name.
          return !string.IsNullOrWhiteSpace(appOptions.Display?.Value) ? appOptions.Display?.Value : "Unit tests";
        case ApplicationKind.Obsolete:
          return !string.IsNullOrWhiteSpace(appOptions.Display?.Value) ? appOptions.Display?.Value : "Obsolete apps";
        default:
          throw new ApplicationException($"Unknown application: {applicationKind}");
      }
    }
  }
}
