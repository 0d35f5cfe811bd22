/*
 * Kinds of notification held by a notifications sink: operation, warning or error.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public enum NotificationType
  {
    Operation,
    Warning,
    Error
  }
}
