/*
 * Lists the four statuses a statement range can carry: normal, modified, new or outdated.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public enum StatementRangeStatus
  {
    Normal,
    Modified,
    New,
    Outdated
  }
}
