/*
 * Chooses whether continuous testing is triggered on build or on save.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
  public enum ContinuousTestingTriggerMode
  {
    OnBuild,
    OnSave
  }
}
