using System.IO;
using System.Linq;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class ArtefactEx
  {
    /// <summary>
    /// The archive name an exported snapshot gets: its process, the time it was taken and its own file name.
    /// </summary>
    public static string CreateExportFileName(this IArtefact artefact)
    {
      return $"{Path.GetFileNameWithoutExtension(artefact.ProcessName)}_{artefact.CreationTimeUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}_{artefact.Path.NameWithoutExtension}.zip";
    }

    /// <summary>
    /// The profiled application: the file name of the snapshot's process, without its extension.
    /// </summary>
    public static string GetApplicationName(this IArtefact artefact)
    {
      return Path.GetFileNameWithoutExtension(artefact.ProcessName);
    }

    /// <summary>
    /// The size in bytes of the snapshot's index file and its part files.
    /// </summary>
    public static long CalculateSize(this IArtefact artefact)
    {
      var index = artefact.Path;
      return Directory.GetFiles(index.Directory.FullPath, index.Name + "*")
        .Where(file => file == index.FullPath || Path.GetFileName(file).StartsWith(index.Name + "."))
        .Sum(file => new FileInfo(file).Length);
    }

    /// <summary>
    /// Performance or Timeline, as the session's configuration names it in its ProfilingType attribute.
    /// </summary>
    public static string GetProfilingTypeString(this ISessionData session)
    {
      var type = (session.Configuration.Xml as System.Xml.XmlElement)?.GetAttribute(nameof(ProfilingType));
      return System.Enum.TryParse(type, out ProfilingType profilingType) ? profilingType.ToString() : ProfilingType.Performance.ToString();
    }

    public static IconId GetSmallAppTypeIcon(this SessionConfiguration configuration)
    {
      return ApplicationKindHelper.GetSmallIcon(configuration.ApplicationKind, false);
    }
  }
}
