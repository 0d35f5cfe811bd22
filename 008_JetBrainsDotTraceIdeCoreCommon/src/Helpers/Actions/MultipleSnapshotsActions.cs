/*
 * Asks the user to confirm opening or exporting more snapshots than a threshold at once; callers
 * abort when it returns true.
 */
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class MultipleSnapshotsActions
  {
    public const int OpenSnapshotThreshold = 5;
    public const int ExportSnapshotThreshold = 5;

    public static bool TooManyToOpen(int count)
    {
      // With the threshold at 5, a count of 5 passes silently, while 6 shows a yes/no prompt and a
      // No answer returns true.
      if (count > OpenSnapshotThreshold)
      {
        if (!MessageBox.ShowYesNo(string.Format(UIResources.TooManySnapshotsSimulatneously, "open", count), DotTraceActionText.ShowSnapshotList))  
        {
          return true;
        }
      }

      return false;
    }
    
    public static bool TooManyToExport(int count)
    {
      if (count > ExportSnapshotThreshold)
      {
        if (!MessageBox.ShowYesNo(string.Format(UIResources.TooManySnapshotsSimulatneously, "export", count), DotTraceActionText.ShowSnapshotList))
        {
          return true;
        }
      }
      return false;
    }    
  }
}
