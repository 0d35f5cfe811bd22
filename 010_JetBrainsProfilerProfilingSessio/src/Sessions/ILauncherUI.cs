/*
 * Supplies a progress indicator for a launch, tied to the given lifetime.
 */
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;

namespace JetBrains.Profiler.ProfilingSessions.Sessions;

public interface ILauncherUI
{
  [NotNull]
  IProgressIndicator GetProgressor([NotNull] Lifetime lifetime);
}
