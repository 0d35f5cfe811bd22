/*
 * Reads, writes, resets and observes settings entries, each picked by an expression naming a
 * member of a settings key class rather than by a string. Single entries, indexed entries and
 * whole indexed collections have their own methods. Observers either get a property that lives for
 * a given lifetime or register a callback for one entry over a lifetime. The snapshot variant adds
 * an immediate save to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  public interface ISettingsProvider
  {
    /// <summary>
    /// The expression tree lets the implementation inspect which key member the lambda names; it is
    /// read as data and need not be run.
    /// </summary>
    TEntryValue GetValue<TKeyClass,TEntryValue>([NotNull] Expression<Func<TKeyClass, TEntryValue>> getterExpression);
    IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime,
                                                                    [NotNull]
                                                                    Expression<Func<TKeyClass, TEntryValue>>
                                                                      getterExpression);

    void SetValue<TKeyClass, TEntryValue>([NotNull]Expression<Func<TKeyClass, TEntryValue>> getterExpression, [NotNull]TEntryValue value);
    void ResetValue<TKeyClass, TEntryValue>([NotNull]Expression<Func<TKeyClass, TEntryValue>> getterExpression);

    TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull]Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index);
    void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull]Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index, TEntryValue value);

    IEnumerable<TEntryValue> GetValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression);
    /// <summary>
    /// Writing a whole sequence is limited to int-indexed entries, while GetValues accepts any
    /// index type.
    /// </summary>
    void SetValues<TKeyClass, TEntryValue>([NotNull] Expression<Func<TKeyClass, IIndexedEntry<int, TEntryValue>>> getterExpression, IEnumerable<TEntryValue> values);

    /// <summary>
    /// The callback is advised on changes to the given entry for as long as the lifetime lasts.
    /// </summary>
    void AdviseChange(Lifetime lifetime, SettingsEntry entry, Action onChange);
  }

  public interface ISnapshotSettingsProvider : ISettingsProvider
  {
    void SaveToDiskNow();
  }
}
