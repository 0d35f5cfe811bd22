/*
 * Gathers the dialogs used for reporting: a yes/no question returning the answer, an error
 * message, an export dialog seeded with format name, file name, directory and extension that
 * returns a string, and an action run with a UI progress indicator under a cancelable task.
 */
using JetBrains.Application.Progress;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface
{
  public interface IReportDialogsPresenter
  {
    bool ShowYesNoDialog(string message);
    void ShowErrorDialog(string errorMessage);
    string ShowExportDialog(string presentableFormatName, string initFilename, string initDirectory, string defaultExtension);
    void ExecuteActionWithUIProgress(TaskCancelable taskCancelable, System.Action<IProgressIndicator> action);
  }
}
