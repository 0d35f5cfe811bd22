/*
 * Sets whether argument entry is shown, hidden, or hidden with validation also skipped.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
  public enum ShowArgumentsMode
  {
    Show,
    DontShow,
    DontShowDontValidate,
  }
}
