/*
 * Lets callers switch whether profiling may start on or off.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public interface ICanStartProfilingFacade
  {
    void SetCanStart(bool enabled);
  }
}
