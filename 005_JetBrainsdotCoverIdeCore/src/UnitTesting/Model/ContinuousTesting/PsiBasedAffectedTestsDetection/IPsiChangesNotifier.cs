/*
 * Lets callers subscribe to PSI change notifications for the span of a lifetime.
 */
using System;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  public interface IPsiChangesNotifier
  {
    void Advise(Lifetime lifetime, Action<PsiChange> onChange);
  }
}
