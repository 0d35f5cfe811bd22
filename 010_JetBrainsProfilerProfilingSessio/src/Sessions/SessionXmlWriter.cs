/*
 * Builds a session index document from scratch and replaces the index file with it. The root
 * carries Start and, when given, End. Under the root come a Configuration element wrapping a deep
 * copy of the configuration node, one Process element per process, one Snapshot element per
 * snapshot, and a Modules element holding one Module per name. SessionData reads these same names
 * back, so renaming an element or attribute here breaks loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// Writes the session index: the configuration, the profiled processes, the snapshots and the
  /// modules. The file is replaced whole, so a reader never sees half of it.
  /// </summary>
  public class SessionXmlWriter
  {
    public const string Configuration = "Configuration";
    public const string Process = "Process";
    public const string Snapshot = "Snapshot";

    public void Write(FileSystemPath indexFile, SessionConfiguration configuration, DateTime start, DateTime? end,
      IEnumerable<Pair<Guid, string>> processes, IEnumerable<Artefact> snapshots, IEnumerable<string> modules)
    {
      var document = new XmlDocument();
      var root = document.AppendChild(document.CreateElement(SessionXmlNodeConstants.Session)) as XmlElement;
      root.SetAttribute("Start", DateTimeUtil.DateToString(start));
      // A session that is still running gets no End attribute, and on reading, that absence sets
      // IsStarted to true.
      if (end.HasValue)
        root.SetAttribute("End", DateTimeUtil.DateToString(end.Value));

      var configurationElement = root.AppendChild(document.CreateElement(Configuration));
      // A null configuration leaves the Configuration element empty, so a later load reads a null
      // first child.
      if (configuration.Xml != null)
        configurationElement.AppendChild(document.ImportNode(configuration.Xml, true));

      foreach (var process in processes)
      {
        var element = (XmlElement) root.AppendChild(document.CreateElement(Process));
        element.SetAttribute("Guid", process.First.ToString());
        element.SetAttribute("Executable", process.Second);
      }

      foreach (var snapshot in snapshots)
      {
        var element = (XmlElement) root.AppendChild(document.CreateElement(Snapshot));
        // A snapshot in the index file's own folder is stored by name alone, and any other by full
        // path. SessionData combines the stored value with the session folder when it reads it.
        element.SetAttribute("File", snapshot.Path.Parent == indexFile.Parent ? snapshot.Path.Name : snapshot.Path.FullPath);
        element.SetAttribute("ProcessName", snapshot.ProcessName);
        // Null optional values are omitted, and SessionData reads an absent attribute back as
        // null.
        if (snapshot.CommandLine != null)
          element.SetAttribute("CommandLine", snapshot.CommandLine);
        if (snapshot.Annotation.Value != null)
          element.SetAttribute("Annotation", snapshot.Annotation.Value);
      }

      var modulesElement = root.AppendChild(document.CreateElement(SessionXmlNodeConstants.Modules));
      foreach (var module in modules)
        modulesElement.AppendChild(document.CreateElement(SessionXmlNodeConstants.Module)).InnerText = module;

      // The document is saved beside the index under a .new suffix, then moved over the index with
      // overwrite allowed.
      var temporaryFile = indexFile.AddSuffix(".new");
      document.Save(temporaryFile.FullPath);
      File.Move(temporaryFile.FullPath, indexFile.FullPath, true);
    }
  }
}
