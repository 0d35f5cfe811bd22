/*
 * Holds the current coverage notifications in one observable list of type-and-message pairs. Every
 * add goes through a lifetime bracket: the pair is added now and removed when that lifetime ends.
 * Operations get nested lifetimes that end on disposal or when their task completes. Errors and
 * warnings default to the sink's own lifetime, and ClearErrorsAndWarnings removes them early.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  /// <summary>
  /// Keeps each notification while it applies: an operation until it ends, a message until its
  /// lifetime ends or the errors and warnings are cleared.
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageNotificationsSink : ISolutionCoverageNotificationsSink
  {
    private readonly Lifetime myLifetime;
    private readonly ListEvents<Pair<NotificationType, string>> myNotifications;

    public SolutionCoverageNotificationsSink(Lifetime lifetime)
    {
      myLifetime = lifetime;
      myNotifications = new ListEvents<Pair<NotificationType, string>>(lifetime, "SolutionCoverageNotificationsSink.Notifications");
    }

    public IReadonlyListEvents<Pair<NotificationType, string>> Notifications => myNotifications;

    public void AddOperationNotification(string operationName, Task operationTask)
    {
      var operation = AddOperationNotification(operationName);
      // The continuation runs whether the task succeeds, fails or is cancelled, so the operation
      // notification is removed in each of these cases.
      operationTask.ContinueWith(_ => operation.Dispose());
    }

    public void AddOperationNotification(string operationName, Lifetime operationLifetime) =>
      Add(NotificationType.Operation, operationName, operationLifetime);

    public IDisposable AddOperationNotification(string operationName)
    {
      // The operation's lifetime is nested under the sink's lifetime, so the notification also
      // disappears when the sink's lifetime ends, even if the operation is never disposed.
      var operationLifetime = myLifetime.CreateNested();
      AddOperationNotification(operationName, operationLifetime.Lifetime);
      return operationLifetime;
    }

    public void AddErrorNotification(string message) => AddErrorNotification(message, myLifetime);

    public void AddErrorNotification(string message, Lifetime lifetime) => Add(NotificationType.Error, message, lifetime);

    public void AddWarningNotification(string message) => AddWarningNotification(message, myLifetime);

    public void AddWarningNotification(string message, Lifetime lifetime) => Add(NotificationType.Warning, message, lifetime);

    public void ClearErrorsAndWarnings()
    {
      // ToList copies the matches first, because the list is changed while they are being removed;
      // operation notifications are kept.
      foreach (var notification in myNotifications.Where(n => n.First != NotificationType.Operation).ToList())
        myNotifications.Remove(notification);
    }

    private void Add(NotificationType type, string message, Lifetime lifetime)
    {
      var notification = Pair.Of(type, message);
      lifetime.AddBracket(() => myNotifications.Add(notification), () => myNotifications.Remove(notification));
    }
  }
}
