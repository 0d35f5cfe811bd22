/*
 * Lists the kinds of profiled application that a session configuration's Kind attribute can name.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public enum ApplicationKind
  {
    StandaloneApp,
    CoreClr,
    AnyProcess,
    Attach,
    IISExpressApp,
    IISServer,
    MetroApp,
    WcfLibrary,
    WindowsService,
    UnitTests,
    Mono,
    Unity,
    Obsolete,
    ASPWebApplication,
    ASPNetWebApplicationK7
  }
}
