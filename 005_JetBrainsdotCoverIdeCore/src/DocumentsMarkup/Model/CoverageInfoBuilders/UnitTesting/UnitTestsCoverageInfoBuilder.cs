/*
 * Builds per-statement coverage details for a document. When the snapshot is a solution coverage
 * workspace, it enriches them with per-test coverage; otherwise it uses the simple builder it
 * inherits. A thread-pool task reads per-test info from the snapshot's reverse coverage provider
 * while the snapshot's lifetime is held. Its result returns to the guarded main thread. There a
 * second pool task wraps it in a UnitTestsCoverageDetailsCollection. If there is no per-test data,
 * the inherited path is used. Each background task logs its own failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.DotCover.ClientCore.Zones;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.Simple;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
	[SolutionComponent]
	internal class UnitTestsCoverageInfoBuilder : SimpleCoverageInfoBuilder
	{
		private readonly ILogger myLogger;

		private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
		private readonly IUnitTestElementManager myUnitTestElementManager;
		private readonly IUnitTestResultManager myUnitTestResultManager;

		private readonly IShellLocks myShellLocks;

		public UnitTestsCoverageInfoBuilder(
			ILogger logger,
			IUnitTestSessionRepository unitTestSessionRepository,
			IUnitTestElementManager unitTestElementManager,
			IUnitTestResultManager unitTestResultManager,
			IShellLocks shellLocks)
			: base(logger, shellLocks)
		{
			myLogger = logger;

			myUnitTestSessionRepository = unitTestSessionRepository;
			myUnitTestElementManager = unitTestElementManager;
			myUnitTestResultManager = unitTestResultManager;

			myShellLocks = shellLocks;
		}

		public override Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(
			Lifetimes.Lifetime lifetime,
			FileSystemPath documentFilePath,
			ILightContainer coverageSnapshotContainer)
		{
			// Callers must be on the guarded main thread; later continuations come back to the
			// same guarded scheduler.
			myShellLocks.ReentrancyGuard.AssertGuarded();

			var workspaceContext = coverageSnapshotContainer.GetComponent<IWorkspaceContext>();
			// Only solution coverage workspaces carry per-test data, so any other snapshot takes
			// the plain statement coverage path.
			if (!workspaceContext.IsSolutionCoverageWorkspace())
			{
				return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);
			}

			var testsCoverageInfoTask= TryGetDocumentTestsCoverageAsync(lifetime, documentFilePath, coverageSnapshotContainer);
			// A failed fetch only cancels the chain below, so its exception is logged here.
			testsCoverageInfoTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

			// OnlyOnRanToCompletion means a faulted or cancelled fetch cancels this continuation
			// instead of running it. Unwrap then flattens the nested task into the one returned.
			return testsCoverageInfoTask
				.ContinueWith(
					t =>
					{
						// The lifetime may have ended while the fetch ran, and building for a dead
						// lifetime is abandoned as a cancellation.
						if (lifetime.IsNotAlive)
						{
							throw new OperationCanceledException();
						}

						// Null means the provider reported no per-test info, so plain statement
						// coverage is built instead.
						if (t.Result == null)
						{
							return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);
						}

						// The collection is built on the thread pool, off the main thread, with
						// the test session, element and result managers it needs.
						var collectionTask = myShellLocks.Tasks.StartNew<IStatementsCoverageDetailsCollection>(
							lifetime,
							Scheduling.FairThreadPool,
							() => new UnitTestsCoverageDetailsCollection(
								t.Result,
								myUnitTestSessionRepository,
								myUnitTestElementManager,
								myUnitTestResultManager,
								myShellLocks));

						collectionTask.ContinueWith(faultedTask => myLogger.LogAggregatedException(faultedTask.Exception), TaskContinuationOptions.OnlyOnFaulted);
						return collectionTask;
					}, 
					CancellationToken.None,
					TaskContinuationOptions.OnlyOnRanToCompletion,
					myShellLocks.Tasks.GuardedMainThreadScheduler)
				.Unwrap();
		}

		private Task<IEnumerable<TestCoverageInfo>> TryGetDocumentTestsCoverageAsync(
			Lifetimes.Lifetime lifetime,
			FileSystemPath documentFilePath,
			ILightContainer coverageSnapshotContainer)
		{
			var synchronizedContainerLifetime = new JetBrains.Util.Threading.SynchronizedLifetime(lifetime);
			// The lookup runs on the thread pool; the caller must not block on it from the main
			// thread.
			return myShellLocks.Tasks.StartNew(
				lifetime,
				Scheduling.FairThreadPool,
				() =>
				{
					IEnumerable<TestCoverageInfo> result = null;
					// The provider is read only while the synchronized lifetime is held, so the
					// snapshot cannot be torn down mid-read. A false result is treated as
					// termination.
					var lifetimeIsAlive = synchronizedContainerLifetime.ExecuteIfNotTerminated(() =>
					{
						var documentCoverageProvider = coverageSnapshotContainer.GetComponent<IDocumentReverseCoverageProvider>();
						// Without per-test info the result stays null, which the caller treats as
						// a fallback signal.
						if (documentCoverageProvider.IsPerTestInfoAvailable())
						{
							result = documentCoverageProvider.GetTestsCoverageInfo(documentFilePath.FullPath);
						}
					});

					if (!lifetimeIsAlive)
					{
						throw new OperationCanceledException();
					}

					return result;
				});
		}
	}

	[ZoneMarker]
	public class ZoneMarker : IRequire<IDotCoverUnitTestingZone>
	{
	}
}
