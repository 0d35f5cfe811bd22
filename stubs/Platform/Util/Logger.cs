// Stand-in for the IDE platform's logging (JetBrains.Util.ILogger, JetBrains.Util.Logging.Logger)
using System;
using System.Diagnostics;

namespace JetBrains.Util
{
  public enum LoggingLevel
  {
    ERROR,
    WARN,
    INFO,
    VERBOSE,
    TRACE
  }

  /// <summary>
  /// Where an exception came from: the program's own code or what it reads from outside.
  /// </summary>
  public enum ExceptionOrigin
  {
    Algorithmic,
    OuterWorld
  }

  public interface ILogger
  {
    string Category { get; }
    void Log(LoggingLevel level, string message, Exception exception = null);
  }

  public static class LoggerEx
  {
    public static void Error(this ILogger logger, Exception exception, string message = null) => logger.Log(LoggingLevel.ERROR, message ?? exception.Message, exception);

    /// <summary>
    /// The function's result, or the default when it throws; the error is logged.
    /// </summary>
    public static T Catch<T>(this ILogger logger, Func<T> function)
    {
      try
      {
        return function();
      }
      catch (Exception e)
      {
        logger.Error(e);
        return default;
      }
    }
    public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(LoggingLevel.ERROR, message, exception);
    public static void Warn(this ILogger logger, Exception exception, string message = null) => logger.Log(LoggingLevel.WARN, message ?? exception.Message, exception);
    public static void Warn(this ILogger logger, string message, Exception exception = null) => logger.Log(LoggingLevel.WARN, message, exception);
    public static void Info(this ILogger logger, string message, Exception exception = null) => logger.Log(LoggingLevel.INFO, message, exception);
    public static void Verbose(this ILogger logger, string message, Exception exception = null) => logger.Log(LoggingLevel.VERBOSE, message, exception);
    public static void Trace(this ILogger logger, string message, Exception exception = null) => logger.Log(LoggingLevel.TRACE, message, exception);
    public static void Info(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.INFO, string.Format(format, args));
    public static void Verbose(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.VERBOSE, string.Format(format, args));
    public static void Error(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.ERROR, string.Format(format, args));
    public static void Trace(this ILogger logger, string format, params object[] args) => logger.Log(LoggingLevel.TRACE, string.Format(format, args));
    public static bool IsTraceEnabled(this ILogger logger) => Logging.Logger.Level >= LoggingLevel.TRACE;
    public static void Warn(this ILogger logger, Exception exception, ExceptionOrigin origin, string message) => logger.Log(LoggingLevel.WARN, $"{message} ({origin})", exception);
    public static void LogExceptionSilently(this ILogger logger, Exception exception) => logger.Log(LoggingLevel.VERBOSE, exception.Message, exception);
  }
}

namespace JetBrains.Util.Logging
{
  public class Logger : ILogger
  {
    public static LoggingLevel Level = LoggingLevel.WARN;

    private Logger(string category)
    {
      Category = category;
    }

    public string Category { get; }

    public static ILogger GetLogger(Type type) => new Logger(type.FullName);

    public static ILogger GetLogger<T>() => GetLogger(typeof(T));

    public static void Catch(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        GetLogger(typeof(Logger)).Error(e);
      }
    }

    public static void CatchIgnore(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        GetLogger(typeof(Logger)).Log(LoggingLevel.VERBOSE, e.Message, e);
      }
    }

    public static void LogException(string message, Exception exception) => GetLogger(typeof(Logger)).Error(exception, message);

    public static void LogMessage(LoggingLevel level, string format, params object[] args) => GetLogger(typeof(Logger)).Log(level, string.Format(format, args));

    public void Log(LoggingLevel level, string message, Exception exception = null)
    {
      if (level > Level)
        return;
      Console.Error.WriteLine($"{level} [{Category}] {message}{(exception == null ? "" : Environment.NewLine + exception)}");
    }
  }

  public static class LoggerCookieEx
  {
    /// <summary>
    /// The logger to write verbose messages and their timings to.
    /// </summary>
    public static ILogger Verbose(this ILogger logger) => logger;

    public static IDisposable StopwatchCookie(this ILogger logger, string name = null)
    {
      var stopwatch = Stopwatch.StartNew();
      return new Disposable(() => logger.Trace($"{name ?? "operation"} took {stopwatch.ElapsedMilliseconds} ms"));
    }

    public static T DoCalculation<T>(this ILogger logger, string name, Func<T> calculation)
    {
      using (logger.StopwatchCookie(name))
        return calculation();
    }

    internal sealed class Disposable : IDisposable
    {
      private Action myAction;

      public Disposable(Action action)
      {
        myAction = action;
      }

      public void Dispose()
      {
        myAction?.Invoke();
        myAction = null;
      }
    }
  }
}

namespace JetBrains.Diagnostics
{
  using JetBrains.Util;

  public class TraceLog
  {
    private readonly ILogger myLogger;

    public TraceLog(ILogger logger)
    {
      myLogger = logger;
    }

    public void Log(string message) => myLogger.Log(LoggingLevel.TRACE, message);
  }

  public static class Assertion
  {
    public static void Fail(string message) => throw new InvalidOperationException(message);

    public static T NotNull<T>(T value) where T : class => value ?? throw new InvalidOperationException("The value is null");
  }

  public static class AssertionEx
  {
    public static T NotNull<T>(this T value) where T : class => Assertion.NotNull(value);
  }

  public static class TraceLogEx
  {
    /// <summary>
    /// Null unless tracing is on, so a message is built only when it is written.
    /// </summary>
    public static TraceLog Trace(this ILogger logger) => logger.IsTraceEnabled() ? new TraceLog(logger) : null;

    /// <summary>
    /// Traces the time until disposed; nothing when tracing is off.
    /// </summary>
    public static IDisposable StopwatchCookie(this TraceLog log, string name)
    {
      var stopwatch = Stopwatch.StartNew();
      return new JetBrains.Util.Logging.LoggerCookieEx.Disposable(() => log?.Log($"{name} took {stopwatch.ElapsedMilliseconds} ms"));
    }
  }
}
