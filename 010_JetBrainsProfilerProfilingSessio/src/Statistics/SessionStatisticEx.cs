/*
 * Helpers for session statistics: one wraps a run action so that the run intention is recorded
 * before it executes. The others turn profiling, host, meter and measure enums into short
 * lowercase codes. The first two mappings throw on values they do not list, while the last two
 * fall back to the enum's own ToString.
 */
using System;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Statistics;
using JetBrains.Profiler.Windows.Info;

namespace JetBrains.Profiler.ProfilingSessions.Statistics
{
  public static class SessionStatisticEx
  {
    public static Action<T> WrapStartProfileAction<T>(this SessionStatistics stat, Action<T> runAction, SessionStatistics.RunFrom runFrom)
    {
      // With no statistics object the caller gets back the same delegate, not a wrapper.
      if (stat == null)
        return runAction;
      return conf =>
      {
        // The intention is recorded before the action runs, so it is logged even if the action
        // then throws.
        stat.RunIntention(runFrom);
        runAction.Invoke(conf);
      };
    }

    public static string GetName(this ProfilingType profilingType)
    {
      switch (profilingType)
      {
        case ProfilingType.Performance:
          return "dtp";
        case ProfilingType.Timeline:
          return "dtt";
        default:
          // Only Performance and Timeline have codes; any other profiling type is rejected rather
          // than given a fallback name.
          throw new ArgumentOutOfRangeException(nameof(profilingType));
      }
    }

    public static string GetName(this HostType hostType)
    {
      switch (hostType)
      {
        case HostType.Local:
          return "local";
        case HostType.Remote:
          return "remote";
        default:
          throw new ArgumentOutOfRangeException(nameof(hostType));
      }
    }

    public static string GetName(this MeterKind meterKind)
    {
      switch (meterKind)
      {
        case MeterKind.None:
          return "none";
        case MeterKind.PC:
          return "pc";
        case MeterKind.TT:
          return "tt";
        case MeterKind.RDTSC:
          return "rdtsc";
        case MeterKind.TCT:
          return "tct";
        default:
          // Unlisted meter kinds fall back to the enum member's name, keeping its original casing
          // rather than being lowercased.
          return meterKind.ToString();
      }
    }

    public static string GetName(this MeasureType measureType)
    {
      switch (measureType)
      {
        case MeasureType.S:
          return "s";
        case MeasureType.T:
          return "t";
        case MeasureType.L:
          return "l";
        default:
          // As with meter kinds, unknown measure types fall back to ToString instead of throwing.
          return measureType.ToString();
      }
    }
  }
}
