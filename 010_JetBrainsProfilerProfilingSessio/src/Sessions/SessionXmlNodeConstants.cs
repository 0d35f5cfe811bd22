/*
 * Shared XML element names for sessions and their module lists, kept in one place.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class SessionXmlNodeConstants
  {
    public const string Module = "Module";
    public const string Modules = "Modules";
    public const string Session = "Session";
  }
}
