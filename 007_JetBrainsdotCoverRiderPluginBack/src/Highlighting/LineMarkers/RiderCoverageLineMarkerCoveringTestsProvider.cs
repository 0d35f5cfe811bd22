/*
 * Answers frontend requests for the tests that cover a coverage line marker, sending them in
 * pages. For each markup adapter it installs a handler on the covering-tests extension; a request
 * looks up the highlighter, creates or reuses a loader for it, and returns a page of that loader's
 * results. The loader gathers covering tests from each statement's unit-test coverage details on
 * background tasks, then sorts them once with failed and outdated tests first. A finished loader
 * is queued for removal a minute after loading ends, and is dropped at once when the adapter's
 * lifetime ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.UI;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerCoveringTestsProvider
  {
    /// <summary>
    /// Page size: a request starting at index N gets at most 500 tests, N through N+499.
    /// </summary>
    private const int TestsToSendLimit = 500;

    private static readonly Key<RdDotCoverLineMarkerCoveringTestsProviderModel>
      ourMarkupExtensionKey = new Key<RdDotCoverLineMarkerCoveringTestsProviderModel>
        ("DOT_COVER_COVERING_TESTS_PROVIDER_KEY");

    /// <summary>
    /// Delay between the end of loading and removal of the loader; requests within this window
    /// reuse its sorted list.
    /// </summary>
    private static readonly TimeSpan ourHighlighterTestsCacheTime = TimeSpan.FromMinutes(1);

    private readonly IconHost myIconHost;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IThreading myThreading;

    /// <summary>
    /// Shared by the request handler, the delayed cache removal and the adapter termination
    /// callback.
    /// </summary>
    private readonly IDictionary<IHighlighter, HighlighterCoveringTestsLoader> myCoveringTestsLoaders =
      new Dictionary<IHighlighter, HighlighterCoveringTestsLoader>();

    public RiderCoverageLineMarkerCoveringTestsProvider(Lifetime lifetime,
      RiderMarkupHost riderMarkupHost,
      IconHost iconHost,
      IUnitTestResultManager unitTestResultManager,
      IThreading threading)
    {
      myIconHost = iconHost;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;

      // View calls the initializer for each adapter present now and each one added later, passing
      // that adapter's own lifetime.
      riderMarkupHost.MarkupAdapters.View(lifetime, InitReverseCoverageMarkupExtension);
    }

    private void InitReverseCoverageMarkupExtension(Lifetime adapterLifetime, IRiderMarkupModelAdapter adapter)
    {
      adapter.GetExtension(ourMarkupExtensionKey)?.GetCoveringTests.Set(
        (lifetime, request) =>
        {
          // Only line marker highlighters carry statement details; any other id yields a faulted
          // task.
          if (!(adapter.GetHighlighter(request.HighlighterId) is RiderCoverageLineMarkerHighlighter highlighter))
            return
              RdTask<RdDotCoverCoveringTestsRequestResult>.Faulted(new ApplicationException(
                "Unsupported highlighter type"));

          HighlighterCoveringTestsLoader loader;
          if (!myCoveringTestsLoaders.TryGetValue(highlighter, out loader))
          {
            // The loader is bound to the adapter lifetime, so it is removed and disposed once the
            // adapter goes away, even before its delayed cache removal.
            loader = CreateCoveringTestsLoader(adapterLifetime, highlighter);
            myCoveringTestsLoaders[highlighter] = loader;
          }

          // ReceivedTestsCount is the number of tests the client already holds, used as the start
          // index of the next page.
          return loader.GetLoadedTests(request.ReceivedTestsCount).ToRdTask();
        });
    }

    private HighlighterCoveringTestsLoader CreateCoveringTestsLoader(Lifetime lifetime,
      RiderCoverageLineMarkerHighlighter highlighter)
    {
      var coveringTestsLoader = new HighlighterCoveringTestsLoader(highlighter.StatementsCoverageDetails, myIconHost,
        myUnitTestResultManager, myThreading);

      // Removal is queued on the adapter lifetime with a one-minute delay after loading ends; a
      // later request then builds a fresh loader with current results.
      coveringTestsLoader.WhenLoaded()
        .ContinueWith(_ => myThreading.QueueAt(lifetime, "RiderCoverageLineMarkerCoveringTestsProvider.RemoveTestsCache",
          ourHighlighterTestsCacheTime, () =>
          {
            var loader = myCoveringTestsLoaders[highlighter];
            myCoveringTestsLoaders.Remove(highlighter);
            loader.Dispose();
          }));
      // When the adapter's lifetime ends the entry is dropped and the loader disposed, which
      // terminates the lifetime its load tasks run on.
      lifetime.OnTermination(() =>
      {
        myCoveringTestsLoaders.Remove(highlighter);
        coveringTestsLoader.Dispose();
      });

      return coveringTestsLoader;
    }

    private class HighlighterCoveringTestsLoader : IDisposable
    {
      private readonly LifetimeDefinition myLifetimeDefinition;
      [CanBeNull] private IList<RdDotCoverCoveringTest> myLoadedTests;
      private readonly Task myWhenLoadedTask;

      public HighlighterCoveringTestsLoader(IEnumerable<IStatementCoverageDetails> statementsCoverageDetails,
        IconHost iconHost,
        IUnitTestResultManager unitTestResultManager,
        IThreading threading)
      {
        // A lifetime of its own lets Dispose end the load tasks apart from the adapter's lifetime.
        myLifetimeDefinition = Lifetime.Define(Lifetime.Eternal);

        // Keyed by test element id, so a test covering several statements is listed once, with the
        // last write kept.
        var loadedTestsById = new Dictionary<string, RdDotCoverCoveringTest>();

        // One free-threaded task per statement that has unit-test coverage details; other kinds of
        // details are skipped.
        var statementCoverageTasks = statementsCoverageDetails
          .SelectNotNull(details => details as IUnitTestsCoverageDetails)
          .Select(unitTestsCoverageDetails =>
              threading.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.FreeThreaded, () =>
              {
                var coveringTests = unitTestsCoverageDetails.GetCoveringTests().AsCollection();
                foreach (var pair in coveringTests)
                {
                  // Result, status and icon are read under the unit-test read lock; the dictionary
                  // is locked separately because several tasks write to it at once.
                  using (UT.ReadLock())
                  {
                    var (element, session) = (pair.First, pair.Second);
                    var result = unitTestResultManager.GetResult(element, session);
                    var status = result.Status.GetResultStatus();
                    var icon = UnitTestIconManager.GetStateImage(result.Status, result.Outdated);
                    lock (loadedTestsById)
                    {
                      loadedTestsById[element.Id.ToString()] = new RdDotCoverCoveringTest(element.Id.ToString(),
                        element.GetNamespace().QualifiedName,
                        element.GetPresentation(null, false),
                        session.Id,
                        session.Name.Value,
                        status.ToRd(),
                        result.Outdated,
                        result.ShortMessage,
                        iconHost.Transform(icon));
                    }
                  }
                }
              })).ToArray();

        // Runs after every task has finished, on the threading tasks scheduler, and sorts the
        // collected tests once.
        myWhenLoadedTask = Task.WhenAll(statementCoverageTasks).ContinueWith(t =>
        {
          myLoadedTests = loadedTestsById.Values
            .OrderBy(test => test, Comparer<RdDotCoverCoveringTest>.Create((left, right) =>
           {
             var leftFailed = left.Status.Has(RdUnitTestStatus.Failed);
             var rightFailed = right.Status.Has(RdUnitTestStatus.Failed);
             if (leftFailed != rightFailed) return leftFailed ? -1 : 1;

             if (left.Outdated == right.Outdated) return 0;
             return left.Outdated ? -1 : 1;
           })).ToList();
        }, CancellationToken.None, TaskContinuationOptions.None, threading.Tasks.Scheduler);
      }

      public Task WhenLoaded()
      {
        return myWhenLoadedTask;
      }

      /// <summary>
      /// Waits for loading, then returns up to TestsToSendLimit tests from fromIndex, with failed
      /// and outdated counts for that page only.
      /// </summary>
      public Task<RdDotCoverCoveringTestsRequestResult> GetLoadedTests(int fromIndex)
      {
        var tcs = new TaskCompletionSource<RdDotCoverCoveringTestsRequestResult>();
        WhenLoaded().ContinueWith(t =>
        {
          // A start at or past the end gives an empty page with no further pages flagged.
          if (fromIndex >= myLoadedTests.Count)
          {
            tcs.SetResult(new RdDotCoverCoveringTestsRequestResult(0, 0,
              new List<RdDotCoverCoveringTest>(), false));
            return;
          }

          int newFailedTestsCount = 0;
          int newOutdatedTestsCount = 0;

          var newlyLoadedTests = new List<RdDotCoverCoveringTest>();
          // With 1,200 tests and fromIndex 500, tests 500 to 999 are sent and more is true because
          // 1000 < 1200; from 1000, tests 1000 to 1199 are sent and more is false.
          int maxTestsToSend = fromIndex + TestsToSendLimit;
          for (int i = fromIndex; i < Math.Min(myLoadedTests.Count, maxTestsToSend); i++)
          {
            if (myLoadedTests[i].Status.Has(RdUnitTestStatus.Failed)) ++newFailedTestsCount;
            if (myLoadedTests[i].Outdated) ++newOutdatedTestsCount;

            newlyLoadedTests.Add(myLoadedTests[i]);
          }

          tcs.SetResult(new RdDotCoverCoveringTestsRequestResult(newFailedTestsCount,
            newOutdatedTestsCount, newlyLoadedTests, maxTestsToSend < myLoadedTests.Count));
        });

        return tcs.Task;
      }

      public void Dispose()
      {
        // Terminating the lifetime cancels load tasks bound to it that have not yet finished.
        myLifetimeDefinition.Terminate();
      }
    }
  }
}
