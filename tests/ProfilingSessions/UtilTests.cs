/*
 * Checks fixed text mappings: dates to and from a month/day/year string on a 12-hour clock,
 * application kinds to names and icons, and statistics enum values to short names.
 */
using System;
using JetBrains.Profiler;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Statistics;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Profiler.Windows.Info;
using Xunit;

namespace Tests.ProfilingSessions
{
  public class UtilTests
  {
    [Fact]
    public void DatesKindsAndStatisticsNames()
    {
      // The UTC time round-trips through the string; text that is no date gives DateTime.MinValue
      // instead of throwing.
      var date = new DateTime(2021, 3, 7, 14, 5, 9, DateTimeKind.Utc);
      Assert.Equal("3/7/2021 2:05:09 PM", DateTimeUtil.DateToString(date));
      Assert.Equal(date, DateTimeUtil.StringToDate("3/7/2021 2:05:09 PM"));
      Assert.Equal(DateTime.MinValue, DateTimeUtil.StringToDate("no date"));

      Assert.Equal(".NET Core", ApplicationKindHelper.GetName(ApplicationKind.CoreClr));
      Assert.Equal("CoreclrMin", ApplicationKindHelper.GetSmallIcon(ApplicationKind.CoreClr, false).Name);
      // For CoreClr the remote flag picks a generic remote icon, while unit tests keep their own
      // icon with the same flag.
      Assert.Equal("RemoteAnyDotNet", ApplicationKindHelper.GetIcon(ApplicationKind.CoreClr, true).Name);
      Assert.Equal("UnitTest", ApplicationKindHelper.GetIcon(ApplicationKind.UnitTests, true).Name);
      // For a standalone app the name is the Path option's file name without its extension, so
      // /apps/Foo.exe gives Foo.
      Assert.Equal("Foo", ApplicationKindHelper.GetAppName(ApplicationKind.StandaloneApp,
        new ApplicationOptions(new ApplicationOption("Path", "/apps/Foo.exe"))));
      Assert.Equal("Unit tests", ApplicationKindHelper.GetAppName(ApplicationKind.UnitTests, new ApplicationOptions(null)));

      Assert.Equal("dtt", ProfilingType.Timeline.GetName());
      Assert.Equal("remote", HostType.Remote.GetName());
      Assert.Equal("rdtsc", MeterKind.RDTSC.GetName());
      Assert.Equal("l", MeasureType.L.GetName());
    }
  }
}
