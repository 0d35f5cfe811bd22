/*
 * Holds the menu and dialog captions shared by dotTrace IDE actions; message boxes elsewhere use
 * the snapshot-list caption as their title.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public class DotTraceActionText
  {
    public const string ShowSnapshotList = "Performance Profiler";
    /// <summary>
    /// The &amp; marks the following letter as the menu access key.
    /// </summary>
    public const string ShowSnapshotListFromProfile = "Show dotTrace &Performance Profiler";
    public const string OpenInViewer = "Open in standalone dotTrace";
    public const string OpenTimelineSnapshot = "Open Snapshot...";
    public const string ReprocessTimelineSnapshot = "Reprocess Snapshot...";
    public const string OpenInVS = "Open in Visual Studio";
    public const string Export = "Export";
  }
}
