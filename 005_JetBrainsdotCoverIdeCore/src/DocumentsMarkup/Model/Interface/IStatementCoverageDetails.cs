/*
 * Basic coverage details for a statement, exposing only whether it is covered.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public interface IStatementCoverageDetails
  {
    bool IsCovered { get; }
  }
}
