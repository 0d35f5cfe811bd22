/*
 * Declares the application-wide settings entries that SessionsSettingsProvider reads and writes:
 * the current store path, a count of old stores, and an int-indexed list of old store paths. The
 * count bounds how many indexed entries are loaded.
 */
using System.Reflection;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.PersistentMap;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Features.Controls;
using JetBrains.Profiler.Features.ExternalProfiler;
using JetBrains.Profiler.Launcher;
using JetBrains.UI;
using JetBrains.UI.Tooltips;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using Path = System.IO.Path;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions {
  [SettingsKey(typeof (Missing), "AppBrowser.StoreSettings")]
  internal class SnapshotsStoreSettings {

    [SettingsEntry("", "CurrentStore")]
    public readonly string CurrentStore;

    /// <summary>
    /// Persisted under the name OldsCount. With its default of 0, no old stores are read.
    /// </summary>
    [SettingsEntry(0, "OldsCount")]
    public readonly int OldStoresCount;

    [SettingsIndexedEntry("OldStores")]
    public readonly IIndexedEntry<int, string> OldStores;
  }
}
