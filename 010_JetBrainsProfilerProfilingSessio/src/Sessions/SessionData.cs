/*
 * Keeps one profiling session in step with the index file in its folder: processes, modules,
 * snapshots, annotations, and the start and end times. Each change updates the in-memory lists
 * under a single lock and then calls Save, which rewrites the whole index through
 * SessionXmlWriter. Snapshots are mirrored into an observable list. AddSnapshot posts its addition
 * to that list through the threading queue, while rereading the index or checking for removed
 * files changes the list on the caller's thread. CreateSession writes a fresh index marked as
 * started; LoadSession and IndexUpdatedExternally read an existing index and reconcile the lists
 * with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// A profiling session kept in its own folder, described by the index file there. The index lists
  /// the processes and snapshots; changes to <see cref="Artifacts"/> are made on the main thread.
  /// </summary>
  public class SessionData : ISessionData
  {
    /// <summary>
    /// Both the SessionIndex path and LoadSession combine this name with the session folder.
    /// </summary>
    public const string IndexFileName = "sessionIndex.dtsession";

    /// <summary>
    /// The writer has no fields, so each Write builds its document from its arguments alone, and
    /// one instance serves every session.
    /// </summary>
    private static readonly SessionXmlWriter ourWriter = new SessionXmlWriter();

    private readonly IThreading myThreading;
    /// <summary>
    /// Guards mySnapshots, myProcesses and myModules. Save takes the same lock, and C# locks are
    /// reentrant, so Save can run while the lock is already held.
    /// </summary>
    private readonly object myLock = new object();
    /// <summary>
    /// Holds the snapshots as the index knows them. myArtifacts is the observable copy and can lag
    /// behind, because AddSnapshot adds to it later through the queue.
    /// </summary>
    private readonly List<Artefact> mySnapshots = new List<Artefact>();
    /// <summary>
    /// Holds pairs of process GUID and executable. AddProfiledProcess keeps the GUIDs unique, and
    /// ProcessName reports the first executable.
    /// </summary>
    private readonly List<Pair<Guid, string>> myProcesses = new List<Pair<Guid, string>>();
    /// <summary>
    /// Filled only when an index is read, never added to directly. ContainsModuleFrom searches
    /// these names.
    /// </summary>
    private readonly List<string> myModules = new List<string>();
    private readonly ListEvents<Artefact> myArtifacts;

    private SessionData(IThreading threading, FileSystemPath folder, SessionConfiguration configuration, DateTime start)
    {
      myThreading = threading;
      SessionFolder = folder;
      SessionIndex = folder.Combine(IndexFileName);
      Configuration = configuration;
      StartSessionTime = start;
      // Starts at the default DateTime. Save writes it as End only once IsStarted is false.
      EndSessionTime = new Property<DateTime>(Lifetime.Eternal, "SessionData.EndSessionTime");
      // Starts false. CreateSession sets it to true, and ApplyIndex sets it from whether the index
      // has an End attribute.
      IsStarted = new Property<bool>(Lifetime.Eternal, "SessionData.IsStarted", false);
      myArtifacts = new ListEvents<Artefact>(Lifetime.Eternal, "SessionData.Artifacts");
    }

    public FileSystemPath SessionIndex { get; }
    public FileSystemPath SessionFolder { get; }
    public SessionConfiguration Configuration { get; }
    public DateTime StartSessionTime { get; }
    public IProperty<DateTime> EndSessionTime { get; }
    public ICollectionEvents<Artefact> Artifacts => myArtifacts;
    public IProperty<bool> IsStarted { get; }

    public string ProcessName
    {
      get
      {
        // Gives null when no process has been recorded yet.
        lock (myLock)
          return myProcesses.Select(process => process.Second).FirstOrDefault();
      }
    }

    [NotNull]
    public static SessionData CreateSession(IThreading threading, [NotNull] FileSystemPath folder, XmlNode configuration)
    {
      // The start time is taken in UTC at creation and never changes afterwards.
      var session = new SessionData(threading, folder, new SessionConfiguration(configuration), DateTime.UtcNow);
      session.IsStarted.Value = true;
      // This first Save creates the index file. XmlDocument.Save does not create directories, so
      // the folder must already exist.
      session.Save();
      return session;
    }

    /// <summary>
    /// Gives null for a folder without a readable session index.
    /// </summary>
    [CanBeNull]
    public static SessionData LoadSession(IThreading threading, [NotNull] FileSystemPath folder)
    {
      var root = ReadIndex(folder.Combine(IndexFileName));
      if (root == null)
        return null;
      // The configuration is the first child of the Configuration element, where Write puts it. A
      // missing element gives a null node, whose ApplicationKind reads as Obsolete.
      var configuration = new SessionConfiguration(root[SessionXmlWriter.Configuration]?.FirstChild);
      var session = new SessionData(threading, folder, configuration, DateTimeUtil.StringToDate(root.GetAttribute("Start")));
      // ApplyIndex runs here without the lock because the new session is not yet visible to any
      // other code.
      session.ApplyIndex(root);
      return session;
    }

    public void AddProfiledProcess(Guid processGuid, string executable)
    {
      lock (myLock)
      {
        // A GUID that is already known is ignored, and the index is not rewritten.
        if (myProcesses.Any(process => process.First == processGuid))
          return;
        myProcesses.Add(Pair.Of(processGuid, executable));
      }
      Save();
    }

    public Artefact AddSnapshot(FileSystemPath snapshotPath, string processName, string? commandLine = null)
    {
      var artefact = new Artefact(this, snapshotPath, processName, commandLine, null);
      lock (myLock)
      {
        mySnapshots.Add(artefact);
        // Save runs inside the lock, so the index lists the snapshot before the snapshot appears
        // in Artifacts.
        Save();
      }
      // The observable list is changed through the threading queue. The check under the lock skips
      // the add when the snapshot was removed in the meantime, for example by
      // CheckSnapshotsRemovedExternally, so a removed artefact does not reappear.
      myThreading.ExecuteOrQueue("SessionData.AddSnapshot", () =>
      {
        lock (myLock)
        {
          if (!mySnapshots.Contains(artefact))
            return;
        }
        myArtifacts.Add(artefact);
      });
      return artefact;
    }

    public void SetSnapshotAnnotation(string snapshotName, string? annotation)
    {
      Artefact artefact;
      lock (myLock)
        artefact = mySnapshots.FirstOrDefault(snapshot => snapshot.Path.Name == snapshotName);
      if (artefact == null)
        return;
      artefact.Annotation.Value = annotation;
      Save();
    }

    public void Finish()
    {
      // The end time is set before IsStarted turns false, so anything reacting to IsStarted
      // already sees it. Save then writes it as End.
      EndSessionTime.Value = DateTime.UtcNow;
      IsStarted.Value = false;
      Save();
    }

    public bool TryDelete()
    {
      try
      {
        Directory.Delete(SessionFolder.FullPath, true);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool ContainsModuleFrom(IReadOnlySet<string>? moduleNames)
    {
      // A null set matches nothing.
      if (moduleNames == null)
        return false;
      lock (myLock)
        return myModules.Any(moduleNames.Contains);
    }

    /// <summary>
    /// Takes in what another writer put in the index: processes, modules, snapshots, annotations and
    /// the end of the session.
    /// </summary>
    public void IndexUpdatedExternally()
    {
      lock (myLock)
      {
        // A missing or unreadable index leaves the current state unchanged.
        var root = ReadIndex(SessionIndex);
        if (root != null)
          ApplyIndex(root);
      }
    }

    /// <summary>
    /// Drops the snapshots whose files are gone. The index is left to its writer.
    /// </summary>
    public void CheckSnapshotsRemovedExternally()
    {
      lock (myLock)
      {
        // ToList copies the matches first, so removing items does not disturb the enumeration. The
        // index file itself is not rewritten.
        foreach (var artefact in mySnapshots.Where(snapshot => !snapshot.Path.ExistsFile).ToList())
        {
          mySnapshots.Remove(artefact);
          myArtifacts.Remove(artefact);
        }
      }
    }

    /// <summary>
    /// Snapshots listed in the index whose files are missing are left out.
    /// </summary>
    private void ApplyIndex(XmlElement root)
    {
      // Processes and modules are replaced wholesale from the index. Process entries whose Guid
      // does not parse are skipped.
      myProcesses.Clear();
      foreach (XmlElement process in root.SelectNodes(SessionXmlWriter.Process))
      {
        if (Guid.TryParse(process.GetAttribute("Guid"), out var guid))
          myProcesses.Add(Pair.Of(guid, process.GetAttribute("Executable")));
      }
      myModules.Clear();
      foreach (XmlElement module in root.SelectNodes(SessionXmlNodeConstants.Modules + "/" + SessionXmlNodeConstants.Module))
        myModules.Add(module.InnerText);

      // Reconciles the snapshots: a known path keeps its Artefact, a new path creates one, and any
      // known snapshot the index no longer lists is removed.
      var listed = new List<Artefact>();
      foreach (XmlElement snapshot in root.SelectNodes(SessionXmlWriter.Snapshot))
      {
        var path = SessionFolder.Combine(snapshot.GetAttribute("File"));
        if (!path.ExistsFile)
          continue;
        var annotation = snapshot.HasAttribute("Annotation") ? snapshot.GetAttribute("Annotation") : null;
        // Matching by path reuses the same Artefact instance, so its annotation subscribers stay
        // attached across rereads.
        var artefact = mySnapshots.FirstOrDefault(known => known.Path == path);
        if (artefact == null)
        {
          var commandLine = snapshot.HasAttribute("CommandLine") ? snapshot.GetAttribute("CommandLine") : null;
          artefact = new Artefact(this, path, snapshot.GetAttribute("ProcessName"), commandLine, annotation);
          mySnapshots.Add(artefact);
          myArtifacts.Add(artefact);
        }
        // Applied to existing artefacts too. A missing Annotation attribute clears the annotation
        // to null.
        artefact.Annotation.Value = annotation;
        listed.Add(artefact);
      }
      foreach (var artefact in mySnapshots.Except(listed).ToList())
      {
        mySnapshots.Remove(artefact);
        myArtifacts.Remove(artefact);
      }

      // An End attribute marks the session finished. Without one the session counts as still
      // running.
      if (root.HasAttribute("End"))
      {
        EndSessionTime.Value = DateTimeUtil.StringToDate(root.GetAttribute("End"));
        IsStarted.Value = false;
      }
      else
        IsStarted.Value = true;
    }

    [CanBeNull]
    private static XmlElement ReadIndex(FileSystemPath indexFile)
    {
      if (!indexFile.ExistsFile)
        return null;
      try
      {
        var document = new XmlDocument();
        document.Load(indexFile.FullPath);
        var root = document.DocumentElement;
        // A document whose root element is not the session element is treated like an unreadable
        // one.
        return root?.Name == SessionXmlNodeConstants.Session ? root : null;
      }
      catch (Exception e) when (e is XmlException || e is IOException)
      {
        return null;
      }
    }

    private void Save()
    {
      lock (myLock)
      {
        // End is passed only after the session has finished. Copying the lists with ToList gives
        // the writer its own lists to enumerate.
        ourWriter.Write(SessionIndex, Configuration, StartSessionTime, IsStarted.Value ? (DateTime?) null : EndSessionTime.Value,
          myProcesses.ToList(), mySnapshots.ToList(), myModules.ToList());
      }
    }
  }
}
