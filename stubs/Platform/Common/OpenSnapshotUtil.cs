// Stand-in for the shared libraries' snapshot viewer launcher (JetBrains.Common.Util.Shell.Viewers.OpenSnapshotUtil)
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Common.Util.Shell.Viewers
{
  [JetBrains.Application.ShellComponent]
  public class OpenSnapshotUtil
  {
    public bool CanOpenInExternalViewer(FileSystemPath snapshot) => snapshot.ExistsFile;

    public List<Pair<FileSystemPath, string>> Opened { get; } = new List<Pair<FileSystemPath, string>>();

    /// <summary>
    /// Only records the call; the library's method opens a viewer.
    /// </summary>
    public void OpenInViewer(FileSystemPath snapshot, string reason) => Opened.Add(Pair.Of(snapshot, reason));
  }
}
