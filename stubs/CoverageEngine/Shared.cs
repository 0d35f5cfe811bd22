// Stand-in for the coverage engine's shared library: light containers over the platform's container, typed contexts, logging and argument helpers (JetBrains.dotCover.Shared.*)
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.dotCover.Shared.LightContainer
{
  public interface ILightContainer
  {
    T GetComponent<T>() where T : class;
    T TryGetComponent<T>() where T : class;
  }

  /// <summary>
  /// A light container that is one of the platform's component containers.
  /// </summary>
  public class ShellBasedContainer : ILightContainer
  {
    public ShellBasedContainer(ComponentContainer componentContainer)
    {
      ComponentContainer = componentContainer;
    }

    public ComponentContainer ComponentContainer { get; }

    public T GetComponent<T>() where T : class => ComponentContainer.GetComponent<T>();

    public T TryGetComponent<T>() where T : class => ComponentContainer.TryGetComponent<T>();
  }
}

namespace JetBrains.dotCover.Shared.TypedContext
{
  /// <summary>
  /// Values kept by their types.
  /// </summary>
  public class TypedContext
  {
    private readonly List<object> myValues = new List<object>();

    public void AddValue(object value) => myValues.Add(value);

    public T TryGetValue<T>() where T : class => myValues.OfType<T>().FirstOrDefault();
  }
}

namespace JetBrains.dotCover.Shared.Utils
{
  public static class ArgumentEx
  {
    public static T ThrowIfNull<T>(this T value, string name) where T : class => value ?? throw new ArgumentNullException(name);
  }
}

namespace JetBrains.dotCover.Shared.Logging
{
  public static class AggregatedExceptionLogEx
  {
    /// <summary>
    /// Logs each error the exception holds; cancellations only when asked to.
    /// </summary>
    public static void LogAggregatedException(this ILogger logger, AggregateException exception, bool logCancellation = true)
    {
      if (exception == null)
        return;
      foreach (var inner in exception.Flatten().InnerExceptions)
      {
        if (logCancellation || !(inner is OperationCanceledException))
          logger.Error(inner);
      }
    }
  }

  public static class ErrorsProcessingHelper
  {
    /// <summary>
    /// The message of the error itself, not of the exceptions that wrap it.
    /// </summary>
    public static string GetErrorMessageByException(Exception exception) =>
      exception is AggregateException aggregate ? aggregate.Flatten().InnerExceptions.First().Message : exception.Message;
  }
}
