/*
 * Makes an outer LifetimeDefinition end when a profiling run's lifetime ends. The termination is
 * posted through IThreading.ExecuteOrQueue rather than run directly inside the profiler lifetime's
 * termination callback.
 */
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Profile;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class LifetimeTerminator : ICustomProfilingViewer
  {
    public LifetimeTerminator(LifetimeDefinition lifetimeDef, IThreading threading)
    {
      myLifetimeDef = lifetimeDef;
      myThreading = threading;
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription hostProfileSubscription)
    {
      // Registered before profiling starts, so the outer definition is terminated whenever the
      // profiler lifetime ends.
      profilerLifetime .OnTermination(() =>
      {
        myThreading.ExecuteOrQueue("LifetimeTerminator.Terminate", () => myLifetimeDef.Terminate());
      });
    }

    private readonly LifetimeDefinition myLifetimeDef;
    private readonly IThreading myThreading;
  }
}
