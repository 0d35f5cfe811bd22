/*
 * Declares one marker interface per report format (HTML, JSON, detailed XML and one more), each
 * adding no members to the shared report builder presenter.
 */
namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface
{
  public interface IHtmlReportBuilderPresenter : IReportBuilderPresenter
  {
  }

  public interface IJsonReportBuilderPresenter : IReportBuilderPresenter
  {
  }

  public interface IDetailedXmlReportBuilderPresenter : IReportBuilderPresenter
  {
  }

  public interface INDependReportBuilderPresenter : IReportBuilderPresenter
  {
  }
}
