/*
 * Offers to collect coverage when continuous testing starts in one of the two modes that use
 * coverage data to find outdated tests. The constructor subscribes to every new unit test session,
 * and both switching continuous testing on and changing its mode while it is on lead to
 * OnContinuousTestingStarted. That method waits until the shell is not guarded. It may show the
 * RunNewAndOutdated description dialog, then asks a yes/no question about missing or outdated
 * coverage, may abort running tests, and runs the cover routine once the session is idle.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting
{
  using System;
  using System.Drawing;
  using System.Linq.Expressions;
  using JetBrains.Application.Threading;
  using JetBrains.DataFlow;
  using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
  using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
  using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
  using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
  using JetBrains.IDE.UI;
  using JetBrains.IDE.UI.Extensions;
  using JetBrains.IDE.UI.Extensions.Properties;
  using JetBrains.Lifetimes;
  using JetBrains.ProjectModel;
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
  using JetBrains.ReSharper.UnitTestFramework.Session;
  using JetBrains.Rider.Model.UIAutomation;
  using JetBrains.Threading;
  using JetBrains.Util;
  using static JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.DotCoverContinuousTestingModes;

  [SolutionComponent]
  internal class ContinuousTestingStartAssistant
  {
    /// <summary>
    /// Body text of the dialog built in ShowRunNewAndOutdatedModeDescription.
    /// </summary>
    private const string RunNewAndOutdatedModeDescription =
      "In this mode dotCover autostarts all new and outdated tests without coverage analysis."
      + " To detect outdated tests, dotCover uses the latest available coverage info."
      + "\n\nPros: As no coverage analysis is performed, this mode reduces performance impact"
      + " of continuous testing."
      + "\nCons: The initial coverage info becomes more and more outdated as you change the code."
      + "\n\nTo keep this info up-to-date, you should run coverage analysis manually from time to time.";

    private const string MissingCoverageInfoMessage = "Coverage info is not available";

    private const string OutdatedSessionCoverageInfoMessage =
      "Coverage info for some tests in session '{0}' is absent or outdated";

    /// <summary>
    /// {0} takes either MissingCoverageInfoMessage or the formatted session message, and {1} takes
    /// "initial " or null, which string.Format renders as an empty string.
    /// </summary>
    private const string CollectCoverageInfoQuestion =
      "{0}. Without this info, Continuous Testing will be unable to detect which tests are outdated after"
      + " you change code.\n\nDo you want to collect {1}coverage info now (you can do it later with the"
      + " 'Cover Unit Tests' action)?";

    private const string AbortRunningTestsMessage =
      "Do you want to abort running tests? If no, coverage analysis will run after tests complete.";

    /// <summary>
    /// Used as the lifetime of the description dialog, so the dialog cannot outlive this component.
    /// </summary>
    private readonly Lifetime                                       myLifetime;
    private readonly ISolutionCoverageMissingCoverageInfoTracker    myMissingCoverageInfoTracker;
    private readonly ICoverTestsWithMissingCoverageInfoRoutine      myCoverTestsWithMissingCoverageInfoRoutine;
    private readonly IGlobalSettingsProvider                        myGlobalSettingsProvider;
    private readonly IDialogHost                                    myDialogHost;
    private readonly IShellLocks                                    myShellLocks;

    public ContinuousTestingStartAssistant(
      Lifetime lifetime, IUnitTestSessionRepository unitTestSessionRepository,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker,
      ICoverTestsWithMissingCoverageInfoRoutine coverTestsWithMissingCoverageInfoRoutine,
      IGlobalSettingsProvider globalSettingsProvider, IDialogHost dialogHost,
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      myCoverTestsWithMissingCoverageInfoRoutine = coverTestsWithMissingCoverageInfoRoutine;
      myGlobalSettingsProvider = globalSettingsProvider;
      myDialogHost = dialogHost;
      myShellLocks = shellLocks;

      // Each new session gets two subscriptions, both ended by the session's own lifetime.
      unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
        {
          // Handles the switch to on, which counts only when the current mode is not Off.
          session.ContinuousTestingIsOn.Change.Advise_NoAcknowledgement(session.Lifetime, args =>
            {
              if (args.New && session.ContinuousTestingMode.Value != ContinuousTestingMode.Off)
                OnContinuousTestingStarted(session, session.ContinuousTestingMode.Value);
            });

          // The mode-change subscription lives only while continuous testing is on, because lt
          // ends when it turns off, so changing the mode while it is off asks nothing.
          session.ContinuousTestingIsOn.WhenTrue(session.Lifetime, lt =>
            {
              session.ContinuousTestingMode.Change.Advise_NoAcknowledgement(lt, args =>
                {
                  if (args.New != ContinuousTestingMode.Off)
                    OnContinuousTestingStarted(session, args.New);
                });
            });
        });
    }

    private void OnContinuousTestingStarted(IUnitTestSession unitTestSession, ContinuousTestingMode mode)
    {
      // Only CoverNewAndOutdated and RunNewAndOutdated go on, and every other mode returns here.
      if (mode != CoverNewAndOutdated && mode != RunNewAndOutdated)
        return;

      // Queued instead of run inline, so the dialogs below are not shown while the shell is
      // guarded; the queued work is tied to the session lifetime.
      myShellLocks.ExecuteOrQueueWhenNotGuarded(unitTestSession.Lifetime,
        "ContinuousTestingStartAssistant.OnContinuousTestingStarted", () =>
        {
          // The description appears before the coverage question, and only while the setting is
          // true; the dialog's checkbox can set it to false.
          if (
            mode == RunNewAndOutdated
            && myGlobalSettingsProvider.GetValue((ContinuousTestingSettings s)
              => s.ShowRunNewAndOutdatedModeDescription))
          {
            ShowRunNewAndOutdatedModeDescription();
          }

          var hasLatestCoverageInfo = myMissingCoverageInfoTracker.CoverageInfoExists.Value;
          // Nothing to ask when coverage exists and this session is not listed as missing it.
          if (hasLatestCoverageInfo && !myMissingCoverageInfoTracker.SessionsWithMissingCoverageInfo.Contains(unitTestSession))
            return;
            
          // With coverage present and a session named "Foo", the text reads "Coverage info for
          // some tests in session 'Foo' is absent or outdated. Without this info… collect coverage
          // info now"; with no coverage it reads "Coverage info is not available. … collect
          // initial coverage info now".
          var question = hasLatestCoverageInfo
            ? string.Format(CollectCoverageInfoQuestion,
              string.Format(OutdatedSessionCoverageInfoMessage, unitTestSession.Name.Value), null)
            : string.Format(CollectCoverageInfoQuestion, MissingCoverageInfoMessage, "initial ");
            
          if (!MessageBox.ShowYesNo(question, "dotCover"))
            return;

          // Busy session: either answer still leads to coverage, because a "no" only delays it
          // until the running tests finish.
          if (!unitTestSession.IsIdle.Value)
          {
            var abortTests = MessageBox.ShowYesNo(AbortRunningTestsMessage, "dotCover");
            if (abortTests)
              unitTestSession.Launch.Value?.Abort();
          }

          // Whether the tests were aborted or not, the cover routine runs only once the session
          // reports idle.
          unitTestSession.IsIdle.WhenTrueOnce(unitTestSession.Lifetime, () =>
          {
            myCoverTestsWithMissingCoverageInfoRoutine.Execute(unitTestSession);
          });
        });
    }

    /// <summary>
    /// Blocks the caller until the dialog is gone, by pumping the dispatcher until the disposal
    /// callback sets dialogDisposed.
    /// </summary>
    public void ShowRunNewAndOutdatedModeDescription()
    {
      var dialogDisposed = false;

      myDialogHost.Show(lt =>
        {
          // Starts checked, so pressing OK without unticking it stops the description from showing
          // again.
          var doNotShowAgainProp = new Property<bool>(lt,
            $"{nameof(ContinuousTestingStartAssistant)}.{nameof(RunNewAndOutdatedModeDescription)}.DontShowAgain",
            true);
          var doNotShowAgainToggle = doNotShowAgainProp.GetBeCheckBox(lt, "_Do not show again");

          var grid = BeControls.GetGrid(GridOrientation.Vertical,
            (BeControls.GetRichText($"Continuous Testing: {RunNewAndOutdated.PresentableName}", FontStyle.Bold).WithMargin(BeMargins.Create(0, 0, 0, 10)), BeSizingType.Auto),
            (BeCreationExtensions.GetBeLabel(RunNewAndOutdatedModeDescription).WithMargin(BeMargins.Create(0, 0, 0, 20)),
              BeSizingType.Auto));

          return grid.InDialog("dotCover", $"{nameof(ContinuousTestingStartAssistant)}.{nameof(RunNewAndOutdatedModeDescription)}")
            .WithOkButton(lt,
              () =>
                {
                  // The setting is written only from the OK handler.
                  if (doNotShowAgainProp.Value)
                    myGlobalSettingsProvider.SetValue(ourShowRunNewAndOutdatedModeDescriptionExp, false);
                })
            .WithCustomFooter(doNotShowAgainToggle);
        }, myLifetime, () => { dialogDisposed = true; });

      // Keeps the dispatcher running while waiting, and returns after the dialog closes in any
      // way.
      JetDispatcher.RunOrSleep(() => !dialogDisposed);
    }

    /// <summary>
    /// Points to the same setting that OnContinuousTestingStarted reads, and is passed to SetValue
    /// to turn it off.
    /// </summary>
    private static readonly Expression<Func<ContinuousTestingSettings, bool>> ourShowRunNewAndOutdatedModeDescriptionExp
      = s => s.ShowRunNewAndOutdatedModeDescription;
  }
}
