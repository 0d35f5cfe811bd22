// Stand-in for the IDE platform's file system tracker that reports folder changes (JetBrains.Application.FileSystemTracker)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.changes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Application.changes
{
  public enum FileSystemChangeType
  {
    ADDED,
    DELETED,
    CHANGED,
    CHILDREN_CHANGED,
    SUBTREE_CHANGED
  }

  public class FileSystemChangeDelta
  {
    public FileSystemChangeDelta(FileSystemChangeType changeType, FileSystemPath path, params FileSystemChangeDelta[] children)
    {
      ChangeType = changeType;
      NewPath = path;
      Children = children;
    }

    public FileSystemChangeType ChangeType { get; }
    public FileSystemPath NewPath { get; }
    public IList<FileSystemChangeDelta> Children { get; }

    public FileSystemChangeDelta FindChangeDelta(FileSystemPath path) =>
      NewPath == path ? this : Children.Select(child => child.FindChangeDelta(path)).FirstOrDefault(delta => delta != null);
  }

  public class FileSystemChange
  {
    public FileSystemChange(params FileSystemChangeDelta[] deltas)
    {
      Deltas = deltas;
    }

    public IList<FileSystemChangeDelta> Deltas { get; }

    public void VisitDeltasRecursively(Action<FileSystemChangeDelta> visit)
    {
      void Visit(FileSystemChangeDelta delta)
      {
        visit(delta);
        foreach (var child in delta.Children)
          Visit(child);
      }
      foreach (var delta in Deltas)
        Visit(delta);
    }
  }
}

namespace JetBrains.Application.FileSystemTracker
{
  public class FileSystemTrackerRequestCookie
  {
    internal FileSystemTrackerRequestCookie(FileSystemWatcher watcher)
    {
      Watcher = watcher;
    }
    internal FileSystemWatcher Watcher { get; }
  }

  public interface IFileSystemTracker
  {
    ISignal<FileSystemChange> Changed { get; }
    FileSystemTrackerRequestCookie AdviseDirectoryChanges(FileSystemPath directory, bool recursive);
    FileSystemTrackerRequestCookie AdviseDirectoryChanges(Lifetime lifetime, FileSystemPath directory, bool recursive);
    void UnadviseChanges(FileSystemTrackerRequestCookie cookie);
    void RegisterPrioritySink(Lifetime lifetime, Action<FileSystemChange> sink, int priority);
  }
}

namespace JetBrains.Application.FileSystemTracker.Handling
{
  public static class HandlingPriority
  {
    public const int STATES_CAPTURER = 100;
  }
}

namespace JetBrains.Common.FileSystemTracker
{
  using JetBrains.Application.FileSystemTracker;

  [ShellComponent]
  public class FileSystemTracker : IFileSystemTracker, IDisposable
  {
    private readonly HashSet<FileSystemTrackerRequestCookie> myCookies = new HashSet<FileSystemTrackerRequestCookie>();

    public FileSystemTracker(Lifetime lifetime)
    {
      Changed = new Signal<FileSystemChange>(lifetime, "FileSystemTracker.Changed");
    }

    public ISignal<FileSystemChange> Changed { get; }

    public FileSystemTrackerRequestCookie AdviseDirectoryChanges(FileSystemPath directory, bool recursive)
    {
      FileSystemWatcher watcher = null;
      if (directory.ExistsDirectory)
      {
        watcher = new FileSystemWatcher(directory.FullPath) {IncludeSubdirectories = recursive};
        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
        watcher.Created += (_, e) => Report(directory, e.FullPath, FileSystemChangeType.ADDED);
        watcher.Changed += (_, e) => Report(directory, e.FullPath, FileSystemChangeType.CHANGED);
        watcher.Deleted += (_, e) => Report(directory, e.FullPath, FileSystemChangeType.DELETED);
        watcher.Renamed += (_, e) =>
        {
          Report(directory, e.OldFullPath, FileSystemChangeType.DELETED);
          Report(directory, e.FullPath, FileSystemChangeType.ADDED);
        };
        watcher.EnableRaisingEvents = true;
      }
      var cookie = new FileSystemTrackerRequestCookie(watcher);
      lock (myCookies)
        myCookies.Add(cookie);
      return cookie;
    }

    public FileSystemTrackerRequestCookie AdviseDirectoryChanges(Lifetime lifetime, FileSystemPath directory, bool recursive)
    {
      var cookie = AdviseDirectoryChanges(directory, recursive);
      lifetime.OnTermination(() => UnadviseChanges(cookie));
      return cookie;
    }

    /// <summary>
    /// The sink gets every change the tracker reports.
    /// </summary>
    public void RegisterPrioritySink(Lifetime lifetime, Action<FileSystemChange> sink, int priority) => Changed.Advise(lifetime, sink);

    public void UnadviseChanges(FileSystemTrackerRequestCookie cookie)
    {
      lock (myCookies)
      {
        if (!myCookies.Remove(cookie))
          return;
      }
      cookie.Watcher?.Dispose();
    }

    public void Dispose()
    {
      lock (myCookies)
      {
        foreach (var cookie in myCookies)
          cookie.Watcher?.Dispose();
        myCookies.Clear();
      }
    }

    private void Report(FileSystemPath directory, string changedPath, FileSystemChangeType changeType)
    {
      var path = FileSystemPath.Parse(changedPath);
      var delta = new FileSystemChangeDelta(changeType, path);
      for (var parent = path.Parent; parent != directory && !parent.IsEmpty && parent.FullPath.StartsWith(directory.FullPath); parent = parent.Parent)
        delta = new FileSystemChangeDelta(FileSystemChangeType.CHILDREN_CHANGED, parent, delta);
      Changed.Fire(new FileSystemChange(new FileSystemChangeDelta(FileSystemChangeType.CHILDREN_CHANGED, directory, delta)));
    }
  }
}
