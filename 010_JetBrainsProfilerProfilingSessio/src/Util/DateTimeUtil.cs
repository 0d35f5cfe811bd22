/*
 * Converts dates to and from text using one fixed en-US pattern in UTC. Reading tries
 * progressively looser parses and returns DateTime.MinValue when all of them fail.
 */
using System;
using System.Globalization;

namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class DateTimeUtil
  {
    private static readonly CultureInfo myCulture = CultureInfo.CreateSpecificCulture("en-US");
    /// <summary>
    /// The pattern escapes the slashes and colons so they appear literally; a UTC time of 14:05:09
    /// is written as 2:05:09 PM after the month/day/year part.
    /// </summary>
    private const string myFormat = @"M\/d\/yyyy h\:mm\:ss tt";

    public static string DateToString(DateTime dateTime)
    {
      // Local values are converted to UTC before formatting, so the stored text is always in UTC.
      return dateTime.ToUniversalTime()
        .ToString(myFormat, myCulture);
    }

    public static DateTime StringToDate(string str)
    {
      DateTime result;
      // Tries the exact written format first, then any en-US form, then the current culture; each
      // treats text with no zone as UTC and returns UTC.
      if (DateTime.TryParseExact(str, myFormat, myCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
        return result;
      if (DateTime.TryParse(str, myCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
        return result;
      if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
        return result;
      // The last fallback uses no styles, so the result is interpreted in local time rather than
      // UTC.
      return DateTime.TryParse(str, out result) ? result : DateTime.MinValue;
    }
  }
}
