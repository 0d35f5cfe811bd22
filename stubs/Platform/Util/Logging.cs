// Stand-in for the IDE platform's logger helpers that swallow failures (JetBrains.Util.Logging)
using System;

namespace JetBrains.Util.Logging
{
  public static class LoggerCatchEx
  {

    public static T CatchSilent<T>(this ILogger logger, Func<T> function)
    {
      try
      {
        return function();
      }
      catch (Exception e)
      {
        logger.Warn(e);
        return default;
      }
    }
  }
}
