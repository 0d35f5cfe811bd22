/*
 * Navigates from a profiled function to its declaration in the open solution. Both entry points
 * queue their work through the threading service for the component's lifetime and fetch the
 * function's call-tree navigation info. They then resolve that info to declared elements under a
 * read lock. Navigate passes every candidate to the declared-element navigation service and
 * reports failures in a popup menu. NavigateToSingleMatchSilently goes ahead only when exactly one
 * element and one source text range match; otherwise it reports on the status bar. Once the
 * lifetime ends the solution reference is cleared, and resolving then finds nothing.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Navigation;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.IDE;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi
{
  [SnapshotComponent]
  public class ToSourceCodeNavigationService : NavigateToCodeBase
  {
    private readonly JetPopupMenus myJetPopupMenus;
    private readonly IMainWindowPopupWindowContext myMainWindowPopupWindowContext;
    private readonly Lifetime myLifetime;
    private ISolution mySolution;
    private readonly IStatusBar myStatusBar;
    private readonly IThreading myThreading;
    private readonly INavigationInfoProviderMerged myNavigationInfoProvider;
    private readonly IDeclaredElementNavigationService myDeclaredElementNavigationService;

    public ToSourceCodeNavigationService(
      Lifetime lifetime,
      ISolution solution,
      IMainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus,
      IStatusBar statusBar,
      IThreading threading,
      INavigationInfoProviderMerged navigationInfoProvider,
      IDeclaredElementNavigationService declaredElementNavigationService)
      : base(jetPopupMenus)
    {
      myLifetime = lifetime;
      mySolution = solution;
      // Drops the solution when the lifetime ends; GetDeclaredElements then returns an empty array
      // and NavigateFirstTextRange returns without doing anything.
      lifetime.AddAction(() => mySolution = null);
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
      myJetPopupMenus = jetPopupMenus;
      myStatusBar = statusBar;
      myThreading = threading;
      myNavigationInfoProvider = navigationInfoProvider;
      myDeclaredElementNavigationService = declaredElementNavigationService;
    }

    /// <summary>
    /// Silent variant that never shows a chooser: any result other than a single declaration with a
    /// single text range ends in a status bar message.
    /// </summary>
    public override void NavigateToSingleMatchSilently(FunctionUIDm fuid)
    {
      myThreading.ExecuteOrQueue(myLifetime, "ToSourceCodeNavigationService.NavigateToSingleMatchSilently", () =>
      {
        var navigationInfo = myNavigationInfoProvider.GetNavigationInfo(fuid);
        if (navigationInfo == null)
        {
          NavigationMessages.ShowNoSourceFound(myStatusBar);
          return;
        }

        // The code model reads in GetDeclaredElements and NavigateFirstTextRange both happen
        // inside this read lock.
        using (ReadLockCookie.Create())
        {
          var declaredElements = GetDeclaredElements(navigationInfo);
          if (!declaredElements.Any())
          {
            NavigationMessages.ShowNoSourceFound(myStatusBar);
            return;
          }

          // With two or more matching elements nothing is navigated; only the
          // multiple-destinations message is shown.
          if (declaredElements.Length > 1)
          {
            NavigationMessages.ShowMultipleDestinations(myStatusBar);
            return;
          }

          NavigateFirstTextRange(declaredElements.First());
        }
      });
    }

    public override void Navigate(FunctionUIDm fuid, bool transferFocus)
    {
      myThreading.ExecuteOrQueue(myLifetime, "ToSourceCodeNavigationService.Navigate", () =>
      {
        var navigationInfo = myNavigationInfoProvider.GetNavigationInfo(fuid);
        if (navigationInfo == null)
        {
          NavigationMessages.ShowNoSourceFound(myJetPopupMenus);
          return;
        }

        // Unlike the silent path, this one also sets a universal compilation context, but only if
        // none is set yet.
        using (ReadLockCookie.Create())
        using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
        {
          var declaredElements = GetDeclaredElements(navigationInfo);
          if (!declaredElements.Any())
          {
            NavigationMessages.ShowNoSourceFound(myJetPopupMenus);
            return;
          }

          // All candidates go to the service, even a single one, together with the main window's
          // popup source and whether focus should move.
          myDeclaredElementNavigationService.ExecuteCandidates(declaredElements, myMainWindowPopupWindowContext.Source, transferFocus);
        }
      });
    }

    /// <summary>
    /// Builds a navigation info container from the call-tree info and asks the PSI helper for
    /// matching declared elements of the solution. The result is never null: it is an empty array
    /// when the solution has been cleared.
    /// </summary>
    [NotNull]
    private IDeclaredElement[] GetDeclaredElements(CallTreeNavigationInfo navigationInfo)
    {
      if (mySolution == null)
        return EmptyArray<IDeclaredElement>.Instance;

      var container = NavigationInfoContainerBuilder.Build(navigationInfo);
      return PsiNavigationHelper.GetDeclaredElementsByNavigationInfo(mySolution, container, true).ToArray();
    }

    /// <summary>
    /// Opens the declaration only if it maps to exactly one project file text range. Zero ranges
    /// show the no-source message and two or more show the multiple-destinations message. A single
    /// range is opened with the preview-if-possible tab option.
    /// </summary>
    private void NavigateFirstTextRange(IDeclaredElement declaredElement)
    {
      if (mySolution == null)
        return;

      var textRanges = PsiNavigationHelper.GetProjectFileTextRangesByDeclaredElement(mySolution, declaredElement).ToArray();
      if (!textRanges.Any())
      {
        NavigationMessages.ShowNoSourceFound(myStatusBar);
        return;
      }

      if (textRanges.Length > 1)
      {
        NavigationMessages.ShowMultipleDestinations(myStatusBar);
        return;
      }

      var textRange = textRanges.First();
      textRange.Navigate(myMainWindowPopupWindowContext.Source, false, TabOptions.PreviewIfPossible);
    }
  }
}
