/*
 * Keeps a list of past conversions in memory and mirrors it to a JSON file under the user's local
 * application data folder. The in-memory list is one shared observable collection that is always
 * cleared and refilled in place rather than swapped. Every change first takes a named mutex,
 * reloads the file, edits that copy, writes it back and then refills the collection, so separate
 * processes sharing the file keep each other's entries. Adds run on the thread pool and are
 * chained for the exit handler, while clear, remove and reload run synchronously on the UI
 * dispatcher when one exists. Each item passes through clone-and-normalize and is deduplicated by
 * a composite identity string.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    public static class ConversionHistory
    {
        /// <summary>
        /// The single live collection handed out by GetAllItems; ReplaceHistoryItems refills this
        /// same instance, so anything bound to it sees each change.
        /// </summary>
        private static ObservableCollection<ConversionHistoryItem> _historyItems;
        /// <summary>
        /// Combination of every save task queued by AddHistoryItem, grown with WhenAll under
        /// HistorySync so the exit handler can wait for all of them.
        /// </summary>
        private static Task _pendingSaves = Task.CompletedTask;
        /// <summary>
        /// Guards _historyItems and _pendingSaves within this process; the named mutex handles
        /// coordination with other processes.
        /// </summary>
        private static readonly object HistorySync = new object();
        /// <summary>
        /// The "Local\" prefix puts the mutex in the current session's namespace, so processes in
        /// one session share it.
        /// </summary>
        private const string HistoryMutexName = @"Local\SelmeliaConversionHistory";
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { WriteIndented = true };
        private static readonly string HistoryFilePath = Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
         "Selmelia", "conversion_history.json");

        /// <summary>
        /// Loads the file once, on first use of the class and without taking the mutex; an
        /// unreadable file gives null, which ReplaceHistoryItems treats as no items.
        /// </summary>
        static ConversionHistory()
        {
            _historyItems = new ObservableCollection<ConversionHistoryItem>();
            ReplaceHistoryItems(LoadHistoryItemsFromFile());
            // A CLI process ends right after its conversion: queued saves finish before it exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _pendingSaves.Wait(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Returns at once; the item is written in the background, and a null item is ignored.
        /// </summary>
        public static void AddHistoryItem(ConversionHistoryItem item)
        {
            if (item == null)
            {
                return;
            }

            // Cloned on the caller's thread so later changes to the caller's object do not alter
            // what gets saved.
            var normalizedItem = CloneAndNormalize(item);

            // Keep disk I/O off the UI thread.
            var save = Task.Run(() =>
            {
                try
                {
                    List<ConversionHistoryItem> updatedItems = null;
                    ExecuteWithHistoryMutex(() =>
                    {
                        // Re-reading inside the mutex keeps entries that other processes wrote
                        // since this one loaded.
                        var diskItems = LoadHistoryItemsFromFile();
                        // Null means the file could not be read or parsed, so nothing is written
                        // over it.
                        if (diskItems == null) return;
                        // Newest first; because deduplication keeps the first occurrence, an entry
                        // with the same identity as an existing one replaces it at the top.
                        diskItems.Insert(0, normalizedItem);
                        updatedItems = DeduplicateItems(diskItems);
                        SaveHistoryItemsToFile(updatedItems);
                    });

                    // Stays null when the mutex times out, the file cannot be read or the action
                    // throws. In that case the in-memory list is left unchanged.
                    if (updatedItems != null)
                    {
                        ReplaceHistoryItemsOnDispatcher(updatedItems);
                    }
                }
                catch (Exception)
                {
                }
            });
            // The save tasks themselves still run concurrently; the mutex orders their file
            // access.
            lock (HistorySync) { _pendingSaves = Task.WhenAll(_pendingSaves, save); }
        }

        /// <summary>
        /// Same as AddHistoryItem.
        /// </summary>
        public static void AddToHistory(ConversionHistoryItem item)
        {
            AddHistoryItem(item);
        }

        /// <summary>
        /// Parses a human-readable file size string (e.g. "1.5 MB", "800 KB") to bytes.
        /// Returns 0 if the string cannot be parsed or is empty.
        /// </summary>
        public static long ParseFileSize(string sizeString)
        {
            try
            {
                // A "-" placeholder counts as no size.
                if (string.IsNullOrEmpty(sizeString) || sizeString == "-") return 0;
                // Keeps only digits and the decimal mark, which the size was written with in the
                // user's culture, so "1.5 MB" and "1,5 MB" both become "1.5". A string with several
                // marks fails to parse and returns 0.
                var digits = new string(sizeString.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Replace(',', '.');
                // For "1.5 MB": digits become "1.5", the value is 1.5, and the MB branch gives 1.5
                // × 1048576 = 1572864.
                if (!double.TryParse(digits, CultureInfo.InvariantCulture, out var size)) return 0;
                // Units are matched as case-sensitive substrings in the order KB, MB, GB; a string
                // with none of them is taken as bytes, so "800 B" gives 800.
                if (sizeString.Contains("KB")) return (long)(size * 1024);
                if (sizeString.Contains("MB")) return (long)(size * 1024 * 1024);
                if (sizeString.Contains("GB")) return (long)(size * 1024 * 1024 * 1024);
                return (long)size;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the shared instance, not a copy, so later replacements show up in it.
        /// </summary>
        public static ObservableCollection<ConversionHistoryItem> GetAllItems()
        {
            lock (HistorySync)
            {
                return _historyItems;
            }
        }

        /// <summary>
        /// Copies the list under the lock and filters the copy; the returned collection is new and
        /// does not follow later changes. "All" skips the type filter, and other values must match
        /// ConversionType exactly, case included.
        /// </summary>
        public static ObservableCollection<ConversionHistoryItem> GetFilteredItems(string conversionType = "All", bool includeMissingFiles = true)
        {
            List<ConversionHistoryItem> allItems;
            lock (HistorySync)
            {
                allItems = _historyItems.ToList();
            }

            IEnumerable<ConversionHistoryItem> filtered = allItems;

            if (conversionType != "All")
            {
                filtered = filtered.Where(item => item.ConversionType == conversionType);
            }

            if (!includeMissingFiles)
            {
                filtered = filtered.Where(item => item.OutputExists);
            }

            return new ObservableCollection<ConversionHistoryItem>(filtered);
        }

        /// <summary>
        /// Runs on the UI thread through a blocking Invoke when called from elsewhere, since it
        /// refills the collection directly; with no WPF application, it runs inline.
        /// </summary>
        public static void ClearHistory()
        {
            void ClearItems()
            {
                ExecuteWithHistoryMutex(() =>
                {
                    // Memory and file are both emptied while the mutex is held.
                    ReplaceHistoryItems(new List<ConversionHistoryItem>());
                    SaveHistoryItemsToFile(Array.Empty<ConversionHistoryItem>());
                });
            }

            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(ClearItems);
                return;
            }

            ClearItems();
        }

        /// <summary>
        /// Removes one matching entry from the file's current contents, then sets memory and file
        /// to the result; if the file cannot be read, nothing changes.
        /// </summary>
        public static void RemoveItem(ConversionHistoryItem item)
        {
            if (item == null)
            {
                return;
            }

            void RemoveSingleItem()
            {
                // Computed once before the mutex is taken; matching against disk entries ignores
                // case.
                var identity = BuildIdentity(item);

                ExecuteWithHistoryMutex(() =>
                {
                    var diskItems = LoadHistoryItemsFromFile();
                    if (diskItems == null) return;
                    var index = diskItems.FindIndex(existing => string.Equals(
                        BuildIdentity(existing),
                        identity,
                        StringComparison.OrdinalIgnoreCase));

                    if (index >= 0)
                    {
                        diskItems.RemoveAt(index);
                    }
                    else
                    {
                        // With no identity match, only entries that are the same object as the
                        // argument are removed.
                        diskItems.RemoveAll(existing => ReferenceEquals(existing, item));
                    }

                    ReplaceHistoryItems(diskItems);
                    // Saves what was just placed in the collection, which is the edited disk list.
                    SaveHistoryItemsToFile(_historyItems.ToList());
                });
            }

            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(RemoveSingleItem);
                return;
            }

            RemoveSingleItem();
        }

        /// <summary>
        /// Replaces memory with the file's contents; an unreadable file yields null and so leaves
        /// the list empty.
        /// </summary>
        public static void ReloadFromDisk()
        {
            void Reload()
            {
                ExecuteWithHistoryMutex(() =>
                {
                    ReplaceHistoryItems(LoadHistoryItemsFromFile());
                });
            }

            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(Reload);
                return;
            }

            Reload();
        }

        /// <summary>
        /// Runs the action while holding the cross-process mutex, waiting at most five seconds. A
        /// timeout and any exception from the action are caught and dropped, so callers see the
        /// outcome only through side effects, as AddHistoryItem does with updatedItems.
        /// </summary>
        private static void ExecuteWithHistoryMutex(Action action)
        {
            // Each call opens its own handle to the same named mutex and disposes it afterwards.
            using var historyMutex = new Mutex(false, HistoryMutexName);
            var lockTaken = false;
            try
            {
                try
                {
                    lockTaken = historyMutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this wait, so it counts as taken.
                    lockTaken = true;
                }

                if (!lockTaken)
                {
                    throw new TimeoutException("Timed out waiting for conversion history file lock.");
                }

                action();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Releasing only when taken avoids releasing a mutex this thread does not own.
                if (lockTaken)
                {
                    historyMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the file does not exist yet, creating the folder first;
        /// loaded entries are normalized and deduplicated.
        /// </summary>
        private static List<ConversionHistoryItem> LoadHistoryItemsFromFile()
        {
            try
            {
                EnsureHistoryDirectoryExists();
                if (!File.Exists(HistoryFilePath))
                {
                    return new List<ConversionHistoryItem>();
                }

                var json = File.ReadAllText(HistoryFilePath);
                // A JSON "null" file gives an empty list. Any read or parse failure yields null, so
                // callers do not overwrite a file they could not read.
                var diskItems = JsonSerializer.Deserialize<List<ConversionHistoryItem>>(json)
                    ?? new List<ConversionHistoryItem>();

                return DeduplicateItems(diskItems.Select(CloneAndNormalize).ToList());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file; write errors are dropped.
        /// </summary>
        private static void SaveHistoryItemsToFile(IEnumerable<ConversionHistoryItem> items)
        {
            try
            {
                EnsureHistoryDirectoryExists();
                var json = JsonSerializer.Serialize(items, SerializerOptions);
                File.WriteAllText(HistoryFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        private static void EnsureHistoryDirectoryExists()
        {
            var directory = Path.GetDirectoryName(HistoryFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Refills the existing collection in place under the lock; null counts as empty.
        /// </summary>
        private static void ReplaceHistoryItems(IReadOnlyList<ConversionHistoryItem> items)
        {
            lock (HistorySync)
            {
                if (_historyItems == null)
                {
                    _historyItems = new ObservableCollection<ConversionHistoryItem>();
                }

                _historyItems.Clear();
                foreach (var item in items ?? Array.Empty<ConversionHistoryItem>())
                {
                    _historyItems.Add(item);
                }
            }
        }

        // Avoid blocking the UI thread when saving history from worker threads.
        private static void ReplaceHistoryItemsOnDispatcher(IReadOnlyList<ConversionHistoryItem> items)
        {
            // Copied now so the list cannot change before the queued callback runs.
            var snapshot = items != null ? items.ToList() : new List<ConversionHistoryItem>();
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // BeginInvoke does not wait, so the worker thread does not block on the UI;
                // Background priority runs it after higher-priority dispatcher work.
                dispatcher.BeginInvoke(new Action(() => ReplaceHistoryItems(snapshot)), DispatcherPriority.Background);
                return;
            }

            ReplaceHistoryItems(snapshot);
        }

        /// <summary>
        /// Returns a new item with the listed properties copied, and fills each empty one of the
        /// paired fields TimeStamp/Timestamp and OutputPath/TargetPath from its partner. If both
        /// fields of a pair are set but differ, both are kept as they are.
        /// </summary>
        private static ConversionHistoryItem CloneAndNormalize(ConversionHistoryItem item)
        {
            if (item == null)
            {
                return null;
            }

            var normalized = new ConversionHistoryItem
            {
                FileName = item.FileName,
                OriginalPath = item.OriginalPath,
                TargetPath = item.TargetPath,
                OutputPath = item.OutputPath,
                OriginalSize = item.OriginalSize,
                NewSize = item.NewSize,
                TimeStamp = item.TimeStamp,
                Timestamp = item.Timestamp,
                ConversionType = item.ConversionType,
                FromFormat = item.FromFormat,
                ToFormat = item.ToFormat,
                WasReplaced = item.WasReplaced,
                Status = item.Status,
                ErrorMessage = item.ErrorMessage,
                OperationType = item.OperationType
            };

            if (normalized.TimeStamp == default && normalized.Timestamp != default)
            {
                normalized.TimeStamp = normalized.Timestamp;
            }
            else if (normalized.Timestamp == default && normalized.TimeStamp != default)
            {
                normalized.Timestamp = normalized.TimeStamp;
            }
            else if (normalized.TimeStamp == default && normalized.Timestamp == default)
            {
                // With neither timestamp set, both get the current local time.
                normalized.TimeStamp = DateTime.Now;
                normalized.Timestamp = normalized.TimeStamp;
            }

            if (string.IsNullOrWhiteSpace(normalized.OutputPath) && !string.IsNullOrWhiteSpace(normalized.TargetPath))
            {
                normalized.OutputPath = normalized.TargetPath;
            }
            else if (string.IsNullOrWhiteSpace(normalized.TargetPath) && !string.IsNullOrWhiteSpace(normalized.OutputPath))
            {
                normalized.TargetPath = normalized.OutputPath;
            }

            return normalized;
        }

        /// <summary>
        /// Keeps the first item for each identity, in input order, compared ignoring case; a null
        /// entry maps to the empty identity, so at most one null remains.
        /// </summary>
        private static List<ConversionHistoryItem> DeduplicateItems(IEnumerable<ConversionHistoryItem> items)
        {
            var result = new List<ConversionHistoryItem>();
            var seenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in items ?? Enumerable.Empty<ConversionHistoryItem>())
            {
                var normalized = CloneAndNormalize(candidate);
                var identity = BuildIdentity(normalized);

                if (!seenIdentities.Add(identity))
                {
                    continue;
                }

                result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Joins nine fields with "|" into a key used for deduplication and removal. Normalizing
        /// first makes items that differ only in which paired field is filled produce the same key.
        /// </summary>
        private static string BuildIdentity(ConversionHistoryItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var normalized = CloneAndNormalize(item);
            var timestamp = normalized.TimeStamp != default ? normalized.TimeStamp : normalized.Timestamp;
            // The round-trip "O" format keeps full tick precision, so conversions made moments
            // apart stay distinct.
            var timestampKey = timestamp.ToString("O");
            // OutputPath is preferred; after normalization it holds TargetPath whenever OutputPath
            // was empty.
            var outputKey = normalized.OutputPath ?? normalized.TargetPath ?? string.Empty;

            return string.Join("|",
                normalized.FileName ?? string.Empty,
                normalized.OriginalPath ?? string.Empty,
                outputKey,
                timestampKey,
                normalized.ConversionType ?? string.Empty,
                normalized.FromFormat ?? string.Empty,
                normalized.ToFormat ?? string.Empty,
                normalized.OperationType ?? string.Empty,
                normalized.Status ?? string.Empty);
        }
    }
}
