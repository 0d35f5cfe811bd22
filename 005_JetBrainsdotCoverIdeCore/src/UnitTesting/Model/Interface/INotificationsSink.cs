/*
 * Collects notifications as a list of type and message pairs. An operation notification can be
 * tied to a task, a lifetime or a returned IDisposable, while errors and warnings can be added
 * with or without a lifetime.
 */
using System;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface INotificationsSink
  {
    IReadonlyListEvents<Pair<NotificationType, string>> Notifications { get; }

    void AddOperationNotification(string operationName, Task operationTask);

    void AddOperationNotification(string operationName, Lifetime operationLifetime);

    IDisposable AddOperationNotification(string operationName);

    void AddErrorNotification(string message);

    void AddErrorNotification(string message, Lifetime lifetime);

    void AddWarningNotification(string message);

    void AddWarningNotification(string message, Lifetime lifetime);

    void ClearErrorsAndWarnings();
  }
}
