/*
 * Keeps one document's statement ranges as a sorted, observable list and answers two queries:
 * which ranges overlap a text range, and where a statement id sits and at what nesting depth. The
 * list is rebuilt on construction and on each Reset. Each rebuild runs inside a new lifetime from
 * myStatementRangesListLifetimes. A recursive view over the list and every nested list keeps the
 * id dictionary in step as ranges are added or removed. Reset swaps the data under the write lock
 * and then, outside the lock, calls AfterReset, which by default fires the change signal.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  internal class DocumentStatementRangesCollection : IDocumentStatementRangesCollection
  {
    /// <summary>
    /// Reentrant, writer-preferring lock. Reset takes its write side, and ReadLock exposes its read
    /// side.
    /// </summary>
    protected ReadWriteLock Lock { get; }

    private readonly LifetimeDefinition myLifetimeDefinition = Lifetime.Define();
    private readonly ReadonlyToken myReadonlyToken;
    /// <summary>
    /// Each Next call ends the lifetime of the previous list, which ends the views tied to it and
    /// the dictionary entries they registered.
    /// </summary>
    private readonly SequentialLifetimes myStatementRangesListLifetimes;
    private ListEvents<StatementTextRange> mySortedStatementRangesList;
    /// <summary>
    /// Maps every statement id, top-level or nested, to its range and depth (0 for top-level). Only
    /// the views set up in ViewStatementRangesListRec add and remove entries.
    /// </summary>
    private IDictionary<StatementId, Pair<StatementTextRange, int>> myStatementRangesDictionaryWithLevels;
    private bool myExactRanges;

    public Lifetime Lifetime => myLifetimeDefinition.Lifetime;
    public ISync ReadLock => Lock.ReadLock;

    public bool ExactRanges => myExactRanges;

    public virtual bool IsSyncWithDocument() => true;

    protected IList<StatementTextRange> SortedStatementRangesList => mySortedStatementRangesList;

    public DocumentStatementRangesCollection(IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      Lock = new ReentrantWriterPreferenceReadWriteLock();
      // Must exist before CreateNewStatementRangesList runs, because that method calls Next on it.
      myStatementRangesListLifetimes = new SequentialLifetimes(Lifetime);
      CreateNewStatementRangesList(sortedStatementRanges);
      myExactRanges = exactRanges;

      myReadonlyToken = new ReadonlyToken($"{nameof(DocumentStatementRangesCollection)}.ReadonlyToken");
      // EnsureReadonly stops code that lacks myReadonlyToken from firing the signal;
      // RaiseStatementRangesChangedSignal supplies the token.
      StatementRangesChanged = new Signal<StatementRangesChangedEventArgs>(myLifetimeDefinition.Lifetime, $"{nameof(DocumentStatementRangesCollection)}.StatementRangesChanged")
                               .EnsureReadonly(myLifetimeDefinition.Lifetime, myReadonlyToken);
      StatementRangesChanged.LogFirings(myLifetimeDefinition.Lifetime, Logger.GetLogger(GetType()));
    }

    public void Reset(int documentModificationStamp, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      // The write lock covers only the data swap. AfterReset runs after the lock is released, so
      // change handlers are not invoked while the write lock is held.
      using (Lock.WriteLock.Using())
        ResetDataUnderWriteLock(documentModificationStamp, sortedStatementRanges, exactRanges);

      AfterReset();
    }

    protected virtual void ResetDataUnderWriteLock(int documentModificationStamp, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      CreateNewStatementRangesList(sortedStatementRanges);
      myExactRanges = exactRanges;
    }

    protected virtual void AfterReset()
    {
      RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs.AllStatementsChanged);
    }

    private void CreateNewStatementRangesList(IEnumerable<StatementTextRange> sortedStatementRanges)
    {
      myStatementRangesListLifetimes.Next(lt =>
      {
        mySortedStatementRangesList = new ListEvents<StatementTextRange>(lt, $"{nameof(DocumentStatementRangesCollection)}.StatementRangesList", new List<StatementTextRange>(sortedStatementRanges));
        // A new dictionary is started for the new list and filled by the view below.
        myStatementRangesDictionaryWithLevels = new Dictionary<StatementId, Pair<StatementTextRange, int>>();
        ViewStatementRangesListRec(lt, mySortedStatementRangesList, 0);
      });
    }

    private void ViewStatementRangesListRec(Lifetime lifetime, IViewable<StatementTextRange> statementRangesList, int level)
    {
      // View calls the handler for every range already in the list and for every range added
      // later. Each call gets a lifetime that ends when that range is removed or the outer
      // lifetime ends, and ending it drops the range's dictionary entry.
      statementRangesList.View(lifetime, (lt, range) =>
      {
        if (range.NestedStatements != null)
        {
          // Nested ranges are viewed under the parent's item lifetime at level + 1, so removing a
          // parent also drops the entries of all its descendants. Children are registered before
          // their parent.
          ViewStatementRangesListRec(lt, range.NestedStatements, level + 1);
        }

        myStatementRangesDictionaryWithLevels[range.StatementId] = Pair.Of(range, level);
        lt.OnTermination(() => myStatementRangesDictionaryWithLevels.Remove(range.StatementId));
      });
    }

    public IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange)
    {
      return GetStatementRangesOverRec(textRange, SortedStatementRangesList);
    }

    /// <summary>
    /// Yields the ranges that overlap textRange, in list order. Ranges strictly between the first
    /// and last match lie wholly inside textRange and are returned as they are. A boundary range
    /// with nested statements is returned as a new copy whose nested list holds only the nested
    /// ranges that overlap. Example: ranges [0,5),[5,10),[10,15) with textRange [7,12) give first
    /// index 1 and last index 2.
    /// </summary>
    private static IEnumerable<StatementTextRange> GetStatementRangesOverRec(TextRange textRange, IList<StatementTextRange> sortedStatementRangesList)
    {
      var firstRangeIndexResult = FindRange(sortedStatementRangesList, textRange.StartOffset);
      // This is the first range that does not end at or before the start. It equals Count when
      // every range ends before textRange starts.
      var firstRangeIndex = firstRangeIndexResult.NearestIndexNotBelowTargetOrCount;
      if (firstRangeIndex == sortedStatementRangesList.Count)
        yield break;

      var lastRangeIndexResult = FindRange(sortedStatementRangesList, textRange.EndOffset);
      // This is the last range that starts before the end. If it is below the first index,
      // textRange lies in a gap between two ranges.
      var lastRangeIndex = lastRangeIndexResult.NearestIndexNotAboveTargetOrMinus1;
      if (lastRangeIndex < firstRangeIndex)
        yield break;

      for (var index = firstRangeIndex; index <= lastRangeIndex; ++index)
      {
        var range = sortedStatementRangesList[index];
        if (index > firstRangeIndex && index < lastRangeIndex || range.NestedStatements.IsNullOrEmpty())
          yield return range;
        else
        {
          var nestedStatementsRanges = GetStatementRangesOverRec(textRange, range.NestedStatements).AsIList();
          yield return new StatementTextRange(range.TextRange, range.StatementId, range.IsValid, nestedStatementsRanges);
        }
      }
    }

    private static BinarySearchResult<StatementTextRange> FindRange(IList<StatementTextRange> sortedStatementRangesList, int position)
    {
      // Compares a range with a position. It returns -1 when the range ends at or before the
      // position, 0 when the position is strictly inside the range, and 1 when the range starts at
      // or after it. With ranges [0,5),[5,10), position 5 compares -1 then 1, so it falls between
      // them.
      return sortedStatementRangesList.BinarySearchEx(statementRange =>
      {
        if (statementRange.TextRange.EndOffset <= position)
          return -1;
        if (statementRange.TextRange.StartOffset < position)
          return 0;
        return 1;
      });
    }

    /// <summary>
    /// Reads the dictionary kept by the views. A miss yields null, level 0 and false.
    /// </summary>
    public bool TryGetStatementRange(StatementId statementId, out IStatementTextRange statementTextRange, out int level)
    {
      Pair<StatementTextRange, int> value;
      if (!myStatementRangesDictionaryWithLevels.TryGetValue(statementId, out value))
      {
        statementTextRange = null;
        level = 0;
        return false;
      }

      statementTextRange = value.First;
      level = value.Second;
      return true;
    }

    protected void RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs args)
    {
      StatementRangesChanged.Fire(args, myReadonlyToken);
    }

    public ISignal<StatementRangesChangedEventArgs> StatementRangesChanged { get; }

    public void Dispose()
    {
      // Ending the root lifetime also ends the current list's lifetime, its views and the signal.
      myLifetimeDefinition.Terminate();
    }
  }
}
