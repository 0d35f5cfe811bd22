/*
 * Backs a target framework filter control with observable text, description and visibility, an
 * all-selected flag, and bindable collections of every target framework and the selected ones.
 */
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.DataFlow;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Interactive.Core.Filtering.Presenters.Interface
{
  public interface ITargetFrameworkFilterFeaturePresenter
  {
    IProperty<string> Text { get; }
    IProperty<string> Description { get; }
    IProperty<bool> Visible { get; }

    IProperty<bool> AreAllSelected { get; }
    IBindableCollection<TargetFrameworkId> AllItems { get; }
    IBindableCollection<TargetFrameworkId> SelectedItems { get; }
  }
}
