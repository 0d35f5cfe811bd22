/*
 * Pairs an immutable file item with a subplatform name; both are fixed at construction and exposed
 * read-only.
 */
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Util.Storage;

namespace JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript
{
  public class CopyFileToOutputRequest
  {
    public CopyFileToOutputRequest(ImmutableFileItem file, SubplatformName subplatform)
    {
      File = file;
      Subplatform = subplatform;
    }

    public ImmutableFileItem File { get; }
    public SubplatformName Subplatform { get; }
  }
}
