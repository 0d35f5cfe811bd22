/*
 * Exposes a session XML writer that may be absent, wrapped in Optional.
 */
using JetBrains.Application.Components;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public interface ISessionXmlWrapper
  {
    Optional<SessionXmlWriter> Writer { get; }
  }
}
