/*
 * Keeps downloaded payloads in memory, keyed by URI string, and mirrors them to disk as a JSON
 * index in the data directory with one content file per entry beside it. Both constructors load
 * the index and its content files into a concurrent dictionary, and GetBytes reads only from that
 * dictionary. Each update method changes the in-memory entry first. It then takes a process-wide
 * lock, rereads the index from disk, drops stale entries and entries with the same URI, appends
 * the new entry, and rewrites the content files and the index. An entry is stale once its last
 * retrieval is more than seven days before the injected clock's time.
 */
using DSAServiceCore.Models;
using Intel.DSA.CommonCore.Controllers.Computer;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Helpers;
using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Telemetry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static Intel.DSA.CommonCore.Global;

namespace DSAServiceCore.Controllers.Network
{
    public class DownloadCacheController
    {
        /// <summary>
        /// Joined to the data directory for both reading and writing the index; content files sit
        /// beside it under names produced by GetFileName.
        /// </summary>
        private const string _cacheFileName = "download-cache.json";
        /// <summary>
        /// Days added to the current time to get the stale cutoff; it is negative, so the cutoff
        /// lies seven days in the past.
        /// </summary>
        private const double CUTOFF_THRESHOLD = -7.0;

        // Tracks the last-retrieved date of an uri.
        private ConcurrentDictionary<string, DownloadCache> _downloadCache;
        /// <summary>
        /// Supplies the data directory, so it must be assigned before
        /// LoadFromPersistentDownloadCache runs.
        /// </summary>
        private readonly ISettingsRead _readOnlySettings;
        /// <summary>
        /// Guards each read, change and save of the index file.
        /// </summary>
        private static readonly object _persistentCacheLock = new object();
        /// <summary>
        /// Clock read only by IsEntryStale; the internal setter lets code in this assembly swap it
        /// after construction.
        /// </summary>
        internal ITime Time { private get; set; }
        public DownloadCacheController()
        {
            // Settings are assigned first because loading needs the data directory; loading never
            // reads Time, so setting Time afterwards is fine.
            _readOnlySettings = new SettingsReadController();
            _downloadCache = LoadFromPersistentDownloadCache();
            Time = new Time();
        }
        internal DownloadCacheController(ISettingsRead readOnlySettings, ITime time)
        {
            _readOnlySettings = readOnlySettings;
            _downloadCache = LoadFromPersistentDownloadCache();
            Time = time;
        }

        /// <summary>
        /// Returns the cached entry, or null when it is absent. A null uri, or a key removed
        /// between ContainsKey and the indexer read, raises an exception that is logged and also
        /// yields null.
        /// </summary>
        private DownloadCache GetDownloadFromCache(Uri uri)
        {
            try
            {
                var uriString = uri.ToString();
                if (_downloadCache.ContainsKey(uriString))
                {
                    return _downloadCache[uriString];
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
            return null;
        }

        /// <summary>
        /// Converts items read from disk into in-memory entries, skipping any with an empty URI or
        /// null content. A later item with the same URI overwrites an earlier one, and the result
        /// is empty whenever the read step returned nothing.
        /// </summary>
        private ConcurrentDictionary<string, DownloadCache> LoadFromPersistentDownloadCache()
        {
            var persistentDownloadCachesFromFile = GetPersistentDownloadCacheFromFile();
            var downloadCache = new ConcurrentDictionary<string, DownloadCache>();
            foreach (var persistentCache in persistentDownloadCachesFromFile)
            {
                if (!string.IsNullOrEmpty(persistentCache.Uri) &&
                    persistentCache.Content != null)
                {
                    try
                    {
                        var cache = new DownloadCache()
                        {
                            PayloadId = persistentCache.PayloadId,
                            FileName = persistentCache.FileName,
                            LastModified = persistentCache.LastModified,
                            LastRetrieved = persistentCache.LastRetrieved,
                            Content = persistentCache.Content
                        };
                        downloadCache[persistentCache.Uri] = cache;
                    }
                    catch (Exception e)
                    {
                        CrossSolutionCommon.SafeLogError(e, this.GetType());
                    }
                }
            }
            return downloadCache;
        }

        /// <summary>
        /// Returns an empty list when the index is missing, unsafe or unparsable, or when any
        /// listed content file is unsafe or unreadable; one bad content file discards every entry,
        /// not just its own. An empty index file is also reported to telemetry. PayloadId is not
        /// stored in the index and is recomputed here from each content file's bytes.
        /// </summary>
        private List<PersistentDownloadCacheItem> GetPersistentDownloadCacheFromFile()
        {
            try
            {
                var dataPath = _readOnlySettings.GetDsaDataDirectory();
                var cacheFilePath = Path.Combine(dataPath, _cacheFileName);
                if (!File.Exists(cacheFilePath))
                {
                    CrossSolutionCommon.SafeLogError($"{_cacheFileName} does not exist", this.GetType());
                    return new List<PersistentDownloadCacheItem>();
                }

                var fsSafetyController = new FileSystemSafetyController(new FileSystemController());
                var safeFileResult = fsSafetyController.IsFileSafe(cacheFilePath);
                if (safeFileResult != PathSafetyEnum.SafeFile)
                {
                    CrossSolutionCommon.SafeLogError($"{_cacheFileName} is not safe {safeFileResult}", this.GetType());
                    return new List<PersistentDownloadCacheItem>();
                }
                var persistentDownloadCacheInfoList = new List<PersistentDownloadCacheInfo>();
                using (var reader = new StreamReader(cacheFilePath))
                {
                    var cacheJson = reader.ReadToEnd();
                    if (string.IsNullOrEmpty(cacheJson))
                    {
                        CrossSolutionCommon.SafeLogError($"{_cacheFileName} is empty", this.GetType());
                        Telemetry.RecordException(new DownloadCacheEmptyException(), this.GetType(), false);
                        persistentDownloadCacheInfoList = new List<PersistentDownloadCacheInfo>();
                    }
                    else
                    {
                        persistentDownloadCacheInfoList = JsonSerializer.Deserialize<List<PersistentDownloadCacheInfo>>(cacheJson);
                    }
                }

                var persistentDownloadCacheItems = new List<PersistentDownloadCacheItem>();
                var payloadUpdater = new PayloadUpdateController(Logging, Telemetry);
                foreach (var persistentDownloadCacheInfo in persistentDownloadCacheInfoList)
                {
                    // FileName comes from the index file itself, so the resulting path is checked
                    // for safety before its bytes are read.
                    var cacheContentPath = Path.Combine(dataPath, persistentDownloadCacheInfo.FileName);
                    safeFileResult = fsSafetyController.IsFileSafe(cacheContentPath);
                    if (safeFileResult != PathSafetyEnum.SafeFile)
                    {
                        CrossSolutionCommon.SafeLogError($"{persistentDownloadCacheInfo.FileName} is not safe {safeFileResult}", this.GetType());
                        // Returns at once, dropping the items already gathered in this loop.
                        return new List<PersistentDownloadCacheItem>();
                    }
                    var content = File.ReadAllBytes(cacheContentPath);
                    var payloadId = payloadUpdater.GetPayloadId(content);
                    persistentDownloadCacheItems.Add(new PersistentDownloadCacheItem(persistentDownloadCacheInfo, payloadId, content));
                }
                return persistentDownloadCacheItems;
            }
            catch (Exception e)
            {
                CrossSolutionCommon.SafeLogError(e, this.GetType());
                return new List<PersistentDownloadCacheItem>();
            }
        }

        /// <summary>
        /// Writes nothing unless the data directory, the index path and every content path pass the
        /// safety checks. If a content path fails midway, earlier content files are already written
        /// but the index is left unchanged. Exceptions are logged and not rethrown.
        /// </summary>
        private void SavePersistentDownloadCacheToFile(List<PersistentDownloadCacheItem> persistentDownloadCacheItems)
        {
            try
            {
                var fsSafetyController = new FileSystemSafetyController(new FileSystemController());
                var dataPath = _readOnlySettings.GetDsaDataDirectory();
                var safeDirResult = fsSafetyController.IsDirectorySafe(dataPath);
                if (safeDirResult != PathSafetyEnum.SafeDirectory)
                {
                    Logging.TraceError($"Failed to save download cache because data directory is not safe {safeDirResult}", this.GetType());
                    return;
                }
                if (!Directory.Exists(dataPath))
                {
                    var result = fsSafetyController.CreateOrVerifyDsaDirectoriesAndFiles(_readOnlySettings, false);
                    if (result == false)
                    {
                        Logging.TraceError("Failed to save download cache because data directory does not exist and cannot be created", this.GetType());
                        return;
                    }
                }
                var cacheFilePath = Path.Combine(dataPath, _cacheFileName);
                var safeFileResult = fsSafetyController.IsFileSafe(cacheFilePath);
                if (safeFileResult != PathSafetyEnum.SafeFile)
                {
                    Logging.TraceError($"Failed to save download cache because file is not safe {safeFileResult}", this.GetType());
                    return;
                }
                //Write content files first.
                foreach (var persistentDownloadCache in persistentDownloadCacheItems)
                {
                    var cacheContentPath = Path.Combine(dataPath, persistentDownloadCache.FileName);
                    safeFileResult = fsSafetyController.IsFileSafe(cacheContentPath);
                    if (safeFileResult != PathSafetyEnum.SafeFile)
                    {
                        Logging.TraceError($"Failed to save download cache because file is not safe {safeFileResult}", this.GetType());
                        return;
                    }
                    AddOrUpdateCachedFile(cacheContentPath, persistentDownloadCache.Content);
                }
                // The index is rewritten only after every content file is in place, so it never
                // names a file this call failed to write.
                using (var writer = new StreamWriter(cacheFilePath))
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // Casting each item to PersistentDownloadCacheInfo makes the serializer use
                    // that type's properties. Only Uri, FileName, LastModified and LastRetrieved
                    // reach the JSON; Content and PayloadId stay out.
                    var jsonString = JsonSerializer.Serialize(persistentDownloadCacheItems.Select(x => (PersistentDownloadCacheInfo)x), options);
                    writer.Write(jsonString);
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        /// <summary>
        /// Rebuilds the index from disk rather than from _downloadCache, so entries already on disk
        /// that this instance never loaded are kept unless stale. FileName is derived from the URI,
        /// so a given URI always maps to the same content file.
        /// </summary>
        private void UpdatePersistentCacheEntry(string uri, string payloadId, byte[] content, DateTimeOffset lastModified, DateTimeOffset lastRetrieved)
        {
            try
            {
                var persistentCacheItem = new PersistentDownloadCacheItem()
                {
                    Uri = uri,
                    PayloadId = payloadId,
                    FileName = GetFileName(uri),
                    Content = content,
                    LastModified = lastModified,
                    LastRetrieved = lastRetrieved
                };
                // Holding the lock from the read through the save keeps two updates in this
                // process from reading the same index and each overwriting the other's addition.
                lock (_persistentCacheLock)
                {
                    //remove old keys;
                    var persistentDownloadCacheItems = GetPersistentDownloadCacheFromFile();
                    RemoveOldEntries(persistentDownloadCacheItems);

                    //remove matching uri
                    for (int i = persistentDownloadCacheItems.Count - 1; i >= 0; i--)
                    {
                        if (persistentDownloadCacheItems[i].Uri == uri)
                        {
                            persistentDownloadCacheItems.RemoveAt(i);
                        }
                    }
                    //add updated item to cache
                    persistentDownloadCacheItems.Add(persistentCacheItem);

                    SavePersistentDownloadCacheToFile(persistentDownloadCacheItems);
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        /// <summary>
        /// Skips the write when the file already holds identical bytes; otherwise it creates or
        /// overwrites the file.
        /// </summary>
        private void AddOrUpdateCachedFile(string cacheContentPath, byte[] cacheContent)
        {
            byte[] existingCacheContent = null;
            if (File.Exists(cacheContentPath))
            {
                existingCacheContent = File.ReadAllBytes(cacheContentPath);
            }

            if (existingCacheContent == null || !cacheContent.SequenceEqual(existingCacheContent))
            {
                File.WriteAllBytes(cacheContentPath, cacheContent);
            }
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not shift indexes still to be visited. It removes
        /// list items only; content files on disk are left in place.
        /// </summary>
        internal void RemoveOldEntries(List<PersistentDownloadCacheItem> persistentDownloadCacheItems)
        {
            //remove outdated keys;
            for (int i = persistentDownloadCacheItems.Count - 1; i >= 0; i--)
            {
                if (IsEntryStale(persistentDownloadCacheItems[i].Uri, persistentDownloadCacheItems[i].LastRetrieved))
                {
                    persistentDownloadCacheItems.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A null uri is ignored without logging.
        /// </summary>
        internal void RemoveEntry(Uri uri)
        {
            if (uri == null)
            {
                return;
            }
            RemoveEntry(uri.ToString());
        }
        /// <summary>
        /// The disk index loses the entry even when it was absent from memory. In that case the
        /// thrown exception is caught and logged, and the success message is not written.
        /// </summary>
        internal void RemoveEntry(string uriString)
        {
            try
            {
                lock (_persistentCacheLock)
                {
                    var persistentDownloadCacheItems = GetPersistentDownloadCacheFromFile();
                    //remove matching uri
                    persistentDownloadCacheItems.RemoveAll(x => x.Uri == uriString);
                    SavePersistentDownloadCacheToFile(persistentDownloadCacheItems);
                }

                if (!_downloadCache.TryRemove(uriString, out var _))
                {
                    throw new Exception("Failed to remove from in-memory cache");
                }
                Logging.TraceInformation("Removed " + uriString + " from cache", this.GetType());
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        /// <summary>
        /// Example: with Time.UtcNow at noon on day 10, the cutoff is noon on day 3. A
        /// lastRetrieved on day 2 is stale, while 13:00 on day 3 is not, and exactly noon on day 3
        /// is not either, since the comparison is strict. An exception while computing the cutoff
        /// is logged and treated as not stale. The uri is used only in the log message.
        /// </summary>
        public bool IsEntryStale(string uri, DateTimeOffset lastRetrieved)
        {
            try
            {
                DateTimeOffset cutoffThreshold = new DateTimeOffset(Time.UtcNow.AddDays(CUTOFF_THRESHOLD));
                if (lastRetrieved < cutoffThreshold)
                {
                    Logging.TraceInformation(string.Format("{0} is stale. {1} < {2}", uri, lastRetrieved, cutoffThreshold), this.GetType());
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
            return false;
        }

        /// <summary>
        /// Delegates to GetDownloadFromCache; it never touches disk and does not check staleness.
        /// </summary>
        public DownloadCache GetBytes(Uri uri)
        {
            try
            {
                return GetDownloadFromCache(uri);
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
            return null;
        }

        /// <summary>
        /// Always replaces the entry and stamps LastRetrieved with DateTimeOffset.UtcNow, not with
        /// Time, then persists it. FileName is not set on the in-memory entry; it is set only on
        /// the persisted item.
        /// </summary>
        public void UpdateCache(Uri uri, string payloadId, byte[] content, DateTimeOffset lastModified)
        {
            try
            {
                var uriString = uri.ToString();

                //update in memory cache
                var cache = new DownloadCache()
                {
                    PayloadId = payloadId,
                    LastModified = lastModified,
                    LastRetrieved = DateTimeOffset.UtcNow,
                    Content = content
                };

                // The update factory returns the same new object, so both the add path and the
                // update path store identical state.
                _downloadCache.AddOrUpdate(uriString, cache, (k, v) => cache);

                UpdatePersistentCacheEntry(uriString, payloadId, content, lastModified, cache.LastRetrieved);
                Logging.TraceInformation(string.Format("Cached item: {0}, LastModified: {1}", uriString, lastModified), this.GetType());
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        /// <summary>
        /// Does nothing when the URI is not in memory, so an entry that is on disk but was dropped
        /// at load stays unchanged. AddOrUpdate stores the changed object back, which also restores
        /// the key if it was removed after TryGetValue.
        /// </summary>
        public void UpdateCacheLastRetrieved(Uri uri)
        {
            try
            {
                var uriString = uri.ToString();

                //update in memory cache
                if (this._downloadCache.TryGetValue(uriString, out var cache))
                {
                    //update existing item
                    cache.LastRetrieved = DateTimeOffset.UtcNow;

                    _downloadCache.AddOrUpdate(uriString, cache, (k, v) => cache);

                    UpdatePersistentCacheEntry(uriString, cache.PayloadId, cache.Content, cache.LastModified, cache.LastRetrieved);
                    Logging.TraceInformation(string.Format("Cached item: {0}, LastRetrieved: {1}", uriString, cache.LastRetrieved), this.GetType());
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        /// <summary>
        /// Follows the same flow as UpdateCacheLastRetrieved and also replaces LastModified; the
        /// cached content and PayloadId are kept as they are.
        /// </summary>
        public void UpdateCacheLastModifiedAndRetrieved(Uri uri, DateTimeOffset lastModified)
        {
            try
            {
                var uriString = uri.ToString();

                //update in memory cache
                if (this._downloadCache.TryGetValue(uriString, out var cache))
                {
                    //update existing item
                    cache.LastModified = lastModified;
                    cache.LastRetrieved = DateTimeOffset.UtcNow;

                    _downloadCache.AddOrUpdate(uriString, cache, (k, v) => cache);

                    UpdatePersistentCacheEntry(uriString, cache.PayloadId, cache.Content, cache.LastModified, cache.LastRetrieved);
                    Logging.TraceInformation(string.Format("Cached item: {0}, LastModified: {1}, LastRetrieved: {2}", uriString, lastModified, cache.LastRetrieved), this.GetType());
                }
            }
            catch (Exception e)
            {
                Logging.TraceError(e, this.GetType());
            }
        }

        internal static string GetFileName(string uriString)
        {
            var fileName = uriString.Replace("https://", "").Replace("dsadata-", "").Replace("dsadata", "").Replace(".intel.com", "");

            if (fileName.Split('/').Length > 3)
            {
                //remove last path segment
                fileName = fileName.Substring(0, fileName.LastIndexOf('/'));
            }

            // to remove leading slash
            fileName = fileName.TrimStart('/');

            var invalidFileChars = Path.GetInvalidFileNameChars();
            foreach (var invalidChar in invalidFileChars)
            {
                fileName = fileName.Replace(invalidChar, '-');
            }
            return fileName + ".zip";
        }
    }
}
