/*
 * Reports changes to one file on disk. AdviseSavedStateChanges registers a file system tracker
 * sink for the given lifetime. For each change to that exact path, the sink computes a SHA-1
 * checksum of the file's current contents and passes the path and checksum to the handler in a
 * SavedStateChangedEventArgs.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.FileSystemTracker.Handling;
using JetBrains.Application.changes;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  [SolutionComponent]
  public class DefaultDocumentSavedStatesProvider : IDocumentSavedStatesProvider
  {
    private readonly ILogger myLogger;
    private readonly IFileSystemTracker myFileSystemTracker;
    private readonly IDocumentChecksumsCalculator myChecksumsCalculator;

    public DefaultDocumentSavedStatesProvider(
      ILogger logger,
      IFileSystemTracker fileSystemTracker,
      IDocumentChecksumsCalculator checksumsCalculator)
    {
      myLogger = logger;
      myFileSystemTracker = fileSystemTracker;
      myChecksumsCalculator = checksumsCalculator;
    }

    public virtual void AdviseSavedStateChanges(Lifetime lifetime, FileSystemPath filePath, Action<SavedStateChangedEventArgs> handler)
    {
      // The sink is registered for the given lifetime only.
      myFileSystemTracker.RegisterPrioritySink(lifetime, change =>
      {
        // One change may hold nested deltas, so every delta is visited. Only CHANGED deltas whose
        // new path equals filePath pass; deltas of other types or for other paths are ignored.
        change.VisitDeltasRecursively(
          delta =>
          {
            if (delta.ChangeType != FileSystemChangeType.CHANGED || delta.NewPath != filePath)
              return;
            // The file is read and hashed synchronously inside the sink, once per matching delta.
            var checksum = delta.NewPath.ReadStream(
              stream => myChecksumsCalculator.Checksum(stream, HashAlgorithms.Sha1));
            var documentChecksum = new DocumentChecksum(HashAlgorithms.Sha1, checksum);

            if (myLogger.IsTraceEnabled())
              myLogger.Trace("Document file has been changed: {0}", documentChecksum);

            handler(new SavedStateChangedEventArgs(delta.NewPath, documentChecksum));
          });
      }, HandlingPriority.STATES_CAPTURER + 1);
    }
  }

  /// <summary>
  /// Carries the changed file's path and the checksum of its new contents to the handler.
  /// </summary>
  public class SavedStateChangedEventArgs : EventArgs
  {
    public FileSystemPath FilePath { get; }
    public DocumentChecksum Checksum { get; }

    public SavedStateChangedEventArgs(FileSystemPath filePath, DocumentChecksum checksum)
    {
      FilePath = filePath;
      Checksum = checksum;
    }
  }
}
