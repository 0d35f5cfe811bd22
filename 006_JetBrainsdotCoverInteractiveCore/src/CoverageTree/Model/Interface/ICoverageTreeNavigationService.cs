/*
 * Declares an asynchronous attempt to locate a coverage node in code, given a popup window
 * context; the task yields a success flag.
 */
using System.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface
{
  public interface ICoverageTreeNavigationService
  {
    Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext);
  }
}
