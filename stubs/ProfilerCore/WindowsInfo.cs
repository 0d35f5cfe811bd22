// Stand-in for the profiler core's run kinds used in statistics (JetBrains.Profiler.Windows.Info)
namespace JetBrains.Profiler.Windows.Info
{
  public enum HostType
  {
    Local,
    Remote
  }

  public enum MeterKind
  {
    None,
    PC,
    TT,
    RDTSC,
    TCT
  }

  public enum MeasureType
  {
    S,
    T,
    L
  }
}
