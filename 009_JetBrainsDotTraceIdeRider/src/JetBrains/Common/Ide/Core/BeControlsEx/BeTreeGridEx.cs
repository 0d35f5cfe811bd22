/*
 * Extension method that attaches an indefinite progress indicator to a tree grid and keeps that
 * indicator's running state bound to a boolean data provider for the given lifetime.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.Common.Ide.Core.BeControlsEx
{
  public static class BeTreeGridEx
  {
    public static BeTreeGrid WithIndefiniteProgress(this BeTreeGrid tree, Lifetime lifetime,
      [CanBeNull] IDataProvider<bool> inProgress)
    {
      // With no provider, the tree is returned unchanged and its Progress value is left as it was.
      if (inProgress == null)
        return tree;

      var indefinite = IDE.UI.Extensions.BeControls.GetIndefiniteProgress();
      tree.Progress.Value = indefinite;
      inProgress.BindToRd(lifetime, indefinite.InProgress);

      return tree;
    }
  }
}
