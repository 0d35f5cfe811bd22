using System;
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

    /// <summary>
    /// The kind named by the configuration's Kind attribute; Obsolete when it names none.
    /// </summary>
    public ApplicationKind ApplicationKind =>
      Enum.TryParse((Xml as XmlElement)?.GetAttribute("Kind"), out ApplicationKind kind) ? kind : ApplicationKind.Obsolete;
  }
}
