using System.IO;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class ArtefactEx
  {
    /// <summary>
    /// The archive name an exported snapshot gets: its process and the time it was taken.
    /// </summary>
    public static string CreateExportFileName(this IArtefact artefact)
    {
      return $"{Path.GetFileNameWithoutExtension(artefact.ProcessName)}_{artefact.CreationTimeUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}.zip";
    }
  }
}
