/*
 * Lets callers subscribe, for one file path and for the span of a lifetime, to events raised when
 * that file's saved state changes.
 */
using System;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  public interface IDocumentSavedStatesProvider
  {
    void AdviseSavedStateChanges(
      Lifetime lifetime,
      FileSystemPath filePath,
      Action<SavedStateChangedEventArgs> handler);
  }
}
