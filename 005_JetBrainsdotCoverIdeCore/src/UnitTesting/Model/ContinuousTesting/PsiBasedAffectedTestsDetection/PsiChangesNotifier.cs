using System;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  /// <summary>
  /// Passes on the changes of the code model to those who advised them.
  /// </summary>
  [SolutionComponent]
  public class PsiChangesNotifier : IPsiChangesNotifier
  {
    private readonly Signal<PsiChange> myChanged;

    public PsiChangesNotifier(Lifetime lifetime)
    {
      myChanged = new Signal<PsiChange>(lifetime, "PsiChangesNotifier.Changed");
    }

    public void Advise(Lifetime lifetime, Action<PsiChange> onChange) => myChanged.Advise(lifetime, onChange);

    public void OnPsiChanged(PsiChange change) => myChanged.Fire(change);
  }
}
