using System.Xml;
using JetBrains.Annotations;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// The profile configuration a session was started with, as it is kept in the session index.
  /// </summary>
  public class SessionConfiguration
  {
    public SessionConfiguration([CanBeNull] XmlNode xml)
    {
      Xml = xml;
    }

    [CanBeNull]
    public XmlNode Xml { get; }
  }
}
