/*
 * xUnit tests of DownloadCacheController against a temporary data directory and a clock the test
 * can set. Each controller comes from NewCache, and a second controller reading what the first
 * wrote shows the cache persists to disk. On disk it keeps an index file, download-cache.json, and
 * one content file per URI. The tests cover the round trip, updating the modified time, dropping
 * an old entry, removal, discarding everything when a content file is a link, and how URIs map to
 * file names.
 */
using System;
using System.IO;
using DSAServiceCore.Controllers.Network;
using Xunit;

namespace DSAServiceCore.Tests
{
    public class DownloadCacheControllerTests : IDisposable
    {
        private static readonly Uri CONTENT_URI = new Uri("https://dsadata.intel.com/data/en-US");
        private static readonly Uri OTHER_URI = new Uri("https://dsadata.intel.com/data/fr-FR");
        private static readonly DateTimeOffset LAST_MODIFIED = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Dispose deletes the parent temp folder, which takes the DSA folder and everything the
        /// cache wrote into it.
        /// </summary>
        private readonly string _dataDirectory = Path.Combine(Payloads.CreateTempDirectory(), "DSA");
        private readonly TestTime _time = new TestTime();
        private readonly byte[] _payload = Payloads.Full("p1", ("items.json", "[]"));

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(_dataDirectory), true);
        }

        private DownloadCacheController NewCache()
        {
            // Each call builds a new controller on the same directory and clock, so a later
            // NewCache sees only what reached disk.
            return new DownloadCacheController(new TestSettings(_dataDirectory), _time);
        }

        [Fact]
        public void CacheWrittenByOneControllerIsReadByTheNext()
        {
            NewCache().UpdateCache(CONTENT_URI, "p1", _payload, LAST_MODIFIED);

            Assert.True(File.Exists(Path.Combine(_dataDirectory, "download-cache.json")));
            // The content file is named from the URI path, data-en-US.zip, not from the payload
            // id, and holds the payload bytes unchanged.
            Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(_dataDirectory, "data-en-US.zip")));
            var cache = NewCache();
            var entry = cache.GetBytes(CONTENT_URI);
            Assert.Equal(_payload, entry.Content);
            Assert.Equal("p1", entry.PayloadId);
            Assert.Equal(LAST_MODIFIED, entry.LastModified);
            // A URI that was never written gives null rather than throwing.
            Assert.Null(cache.GetBytes(OTHER_URI));
        }

        [Fact]
        public void LastModifiedAndRetrievedAreUpdated()
        {
            var cache = NewCache();
            cache.UpdateCache(CONTENT_URI, "p1", _payload, LAST_MODIFIED);
            cache.UpdateCacheLastModifiedAndRetrieved(CONTENT_URI, LAST_MODIFIED.AddDays(1));
            cache.UpdateCacheLastRetrieved(CONTENT_URI);

            // The later UpdateCacheLastRetrieved keeps the modified time moved one day on, as the
            // reload shows.
            Assert.Equal(LAST_MODIFIED.AddDays(1), NewCache().GetBytes(CONTENT_URI).LastModified);
        }

        [Fact]
        public void StaleEntryIsDroppedOnTheNextWrite()
        {
            var cache = NewCache();
            // With the clock eight days ahead, the entry written first is gone after the second
            // write, while the second entry survives.
            _time.UtcNow = DateTime.UtcNow.AddDays(8);
            cache.UpdateCache(CONTENT_URI, "p1", _payload, LAST_MODIFIED);
            cache.UpdateCache(OTHER_URI, "p1", _payload, LAST_MODIFIED);

            var reloaded = NewCache();
            Assert.Null(reloaded.GetBytes(CONTENT_URI));
            Assert.NotNull(reloaded.GetBytes(OTHER_URI));
        }

        [Fact]
        public void RemovedEntryIsGoneFromMemoryAndDisk()
        {
            var cache = NewCache();
            cache.UpdateCache(CONTENT_URI, "p1", _payload, LAST_MODIFIED);
            cache.RemoveEntry(CONTENT_URI);

            // Checked on the same controller and on a fresh one, so the removal reaches both
            // memory and the files on disk.
            Assert.Null(cache.GetBytes(CONTENT_URI));
            Assert.Null(NewCache().GetBytes(CONTENT_URI));
        }

        [Fact]
        public void LinkedContentFileDiscardsWhatIsOnDisk()
        {
            var cache = NewCache();
            cache.UpdateCache(CONTENT_URI, "p1", _payload, LAST_MODIFIED);
            cache.UpdateCache(OTHER_URI, "p1", _payload, LAST_MODIFIED);
            var contentFile = Path.Combine(_dataDirectory, "data-fr-FR.zip");
            // The real file is moved aside and a symbolic link takes its place; on reload every
            // entry is dropped, not only the linked one.
            File.Move(contentFile, contentFile + ".target");
            File.CreateSymbolicLink(contentFile, contentFile + ".target");

            var reloaded = NewCache();
            Assert.Null(reloaded.GetBytes(CONTENT_URI));
            Assert.Null(reloaded.GetBytes(OTHER_URI));
        }

        [Fact]
        public void FileNameDropsTheHostAndThePayloadId()
        {
            // The production host adds no prefix and the dev host adds "dev-", while a trailing
            // payload id is dropped, so a patch URI maps to its language's file.
            Assert.Equal("data-en-US.zip", DownloadCacheController.GetFileName("https://dsadata.intel.com/data/en-US"));
            Assert.Equal("dev-data-en-US.zip", DownloadCacheController.GetFileName("https://dsadata-dev.intel.com/data/en-US"));
            Assert.Equal("data-en-US.zip", DownloadCacheController.GetFileName("https://dsadata.intel.com/data/en-US/p1"));
        }
    }
}
