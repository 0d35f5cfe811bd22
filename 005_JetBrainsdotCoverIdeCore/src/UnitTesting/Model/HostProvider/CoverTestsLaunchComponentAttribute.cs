/*
 * Marks classes as component parts of the coverage test-launch host.
 */
using JetBrains.Application.Parts;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider
{
  public class CoverTestsLaunchComponentAttribute : PartAttribute
  {
  }
}
