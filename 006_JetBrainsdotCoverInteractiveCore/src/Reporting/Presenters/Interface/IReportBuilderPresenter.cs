/*
 * Describes a report format by display name and default extension, and builds it.
 */
namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface
{
  public interface IReportBuilderPresenter
  {
    string PresentableFormatName { get; }
    string DefaultExtension { get; }
    void Build();
  }
}
