/*
 * Gives typed access to a settings store bound to one context, and binds it application-wide for
 * the shell. Every accessor takes a lambda naming a settings entry and passes it on to the bound
 * store. The list helpers map indexed entries to plain sequences of values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.Settings.Model
{
  /// <summary>
  /// The application-wide settings of the settings store.
  /// </summary>
  [ShellComponent]
  public class GlobalSettingsProvider : ContextBoundSettingsProvider, IGlobalSettingsProvider
  {
    /// <summary>
    /// Binds transiently to the application-wide context range; every accessor of the base class
    /// then goes through that binding.
    /// </summary>
    public GlobalSettingsProvider(ISettingsStore settingsStore) : base(settingsStore.BindToContextTransient(ContextRange.ApplicationWide))
    {
    }
  }

  /// <summary>
  /// The settings of one context of the settings store.
  /// </summary>
  public abstract class ContextBoundSettingsProvider : ISettingsProvider
  {
    private readonly IContextBoundSettingsStore mySettingsStore;

    protected ContextBoundSettingsProvider(IContextBoundSettingsStore settingsStore)
    {
      mySettingsStore = settingsStore;
    }

    public TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression) =>
      mySettingsStore.GetValue(getterExpression);

    public IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> getterExpression) =>
      mySettingsStore.GetValueProperty(lifetime, getterExpression);

    public void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression, TEntryValue value) =>
      mySettingsStore.SetValue(getterExpression, value);

    public void ResetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> getterExpression) =>
      mySettingsStore.ResetValue(getterExpression);

    public TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index) =>
      mySettingsStore.GetIndexedValue(getterExpression, index);

    public void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression, TEntryIndex index, TEntryValue value) =>
      mySettingsStore.SetIndexedValue(getterExpression, index, value);

    public IEnumerable<TEntryValue> GetValues<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> getterExpression) =>
      mySettingsStore.EnumIndexedValues(mySettingsStore.Schema.GetIndexedEntry(getterExpression)).Values.Cast<TEntryValue>();

    public void SetValues<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<int, TEntryValue>>> getterExpression, IEnumerable<TEntryValue> values)
    {
      // Resetting the whole entry first clears the old indexes, so a shorter list leaves no stale
      // entries: old a, b, c followed by new x, y gives 0 to x and 1 to y.
      mySettingsStore.ResetValue(getterExpression);
      var index = 0;
      foreach (var value in values)
        mySettingsStore.SetIndexedValue(getterExpression, index++, value);
    }

    /// <summary>
    /// The callback runs on changes to that entry until the lifetime ends.
    /// </summary>
    public void AdviseChange(Lifetime lifetime, SettingsEntry entry, Action onChange) =>
      mySettingsStore.AdviseChange(lifetime, entry, onChange);
  }
}
