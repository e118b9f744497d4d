/*
 * These tests drive DownloadController against a shared server fixture. They cover cached
 * downloads that move from a full payload to a patch and on to a new full payload, plain downloads
 * with hash checks, the User-Agent header, the exception type raised for each kind of failure, and
 * the removal of a file whose hash is wrong. Each test instance gets its own temporary data
 * directory and a controller built over a cache in that directory. Dispose releases the controller
 * and then deletes the directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Network;
using Intel.DSA.CommonCore.Models;
using Intel.DSA.CommonCore.Models.Network;
using Intel.DSA.CrossCommonCore.Models;
using Xunit;

namespace DSAServiceCore.Tests
{
    public class DownloadControllerTests : IClassFixture<CloudDataServerFixture>, IDisposable
    {
        /// <summary>
        /// Publish time handed to the fixture with each served payload; later serves add hours to
        /// it so every change is newer than the one before.
        /// </summary>
        private static readonly DateTime PUBLISHED = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        private readonly CloudDataServerFixture _server;
        private readonly string _dataDirectory = Payloads.CreateTempDirectory();
        private readonly DownloadController _downloadController;
        /// <summary>
        /// Built with null dependencies and used only to read the payload id out of a downloaded
        /// zip.
        /// </summary>
        private readonly PayloadUpdateController _payloadUpdateController = new PayloadUpdateController(null, null);

        public DownloadControllerTests(CloudDataServerFixture server)
        {
            _server = server;
            _downloadController = new DownloadController(NewCache());
        }

        public void Dispose()
        {
            _downloadController.Dispose();
            // The recursive delete removes whatever the cache wrote, so no test sees another's
            // files.
            Directory.Delete(_dataDirectory, true);
        }

        /// <summary>
        /// A second cache over the same data directory, so assertions can check what the
        /// controller's cache stored rather than trusting the returned result.
        /// </summary>
        private DownloadCacheController NewCache()
        {
            return new DownloadCacheController(new TestSettings(_dataDirectory), new TestTime());
        }

        [Fact]
        public async Task DownloadsThroughTheCache()
        {
            // The two item lists differ only in their second element, so the diff between them
            // stays small.
            const string FROM_ITEMS = "[\"first\",\"second\"]";
            const string TO_ITEMS = "[\"first\",\"changed\"]";
            var contentUri = _server.CloudDataUri("data/en-US");
            _server.Serve("data/en-US/index", Payloads.Full("p1", ("items.json", FROM_ITEMS)), PUBLISHED);

            // Nothing is cached yet, so the full payload must come from the server.
            var full = await _downloadController.DownloadBinaryUsingCache(contentUri);
            Assert.False(full.FromCache);
            Assert.Equal("p1", _payloadUpdateController.GetPayloadId(full.Content));

            // Same content and publish time again; the test expects the cached bytes back
            // unchanged.
            var notModified = await _downloadController.DownloadBinaryUsingCache(contentUri);
            Assert.True(notModified.FromCache);
            Assert.Equal(full.Content, notModified.Content);

            // A p1 to p2 patch whose meta hash is taken over the patched content, so applying the
            // diff to the cached items.json must yield TO_ITEMS exactly.
            var patch = Payloads.Zip(("meta.json", Payloads.Meta("p2", "p1", Payloads.Hash(TO_ITEMS), "items.json")), ("items.diff", Payloads.Diff(FROM_ITEMS, TO_ITEMS)));
            // Served under the cached payload id p1, an hour later; the test expects the
            // controller to fetch it, apply it and report a fresh download of p2.
            _server.Serve("data/en-US/p1", patch, PUBLISHED.AddHours(1));
            var patched = await _downloadController.DownloadBinaryUsingCache(contentUri);
            Assert.False(patched.FromCache);
            Assert.Equal("p2", _payloadUpdateController.GetPayloadId(patched.Content));
            // The patched result must also be what the cache now holds.
            Assert.Equal(patched.Content, NewCache().GetBytes(contentUri).Content);

            // A new full payload at the index replaces the patched one rather than being diffed
            // against it.
            _server.Serve("data/en-US/index", Payloads.Full("p3", ("items.json", TO_ITEMS)), PUBLISHED.AddHours(2));
            var newFull = await _downloadController.DownloadBinaryUsingCache(contentUri);
            Assert.Equal("p3", _payloadUpdateController.GetPayloadId(newFull.Content));
            Assert.Equal("p3", NewCache().GetBytes(contentUri).PayloadId);
        }

        [Fact]
        public async Task PlainDownloadsCheckTheHashAndSaveTheContent()
        {
            var content = Payloads.Full("p1", ("items.json", "[]"));
            _server.Serve("plain/index", content, PUBLISHED);
            var contentUri = _server.CloudDataUri("plain");
            var fileName = Path.Combine(_dataDirectory, "plain.zip");

            // DownloadBinary returns the bytes, and DownloadBinarySaveToCache additionally stores
            // them, which the next line checks through a fresh cache.
            Assert.Equal(content, await _downloadController.DownloadBinary(contentUri));
            Assert.Equal(content, await _downloadController.DownloadBinarySaveToCache(contentUri));
            Assert.Equal("p1", NewCache().GetBytes(contentUri).PayloadId);
            // DownloadToFile returns the upper-case hex SHA-256 of the content, and a HEAD request
            // yields the same hash.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(content)), await _downloadController.DownloadToFile(contentUri, fileName));
            Assert.Equal(content, File.ReadAllBytes(fileName));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(content)), await _downloadController.GetDsaHashViaHead(contentUri));
        }

        [Fact]
        public async Task UserAgentIsSent()
        {
            _downloadController.DsaUserAgent = new UserAgent { ProgramName = "DSAServiceCoreTests", ProgramVersion = "1.0", Comment = "(Linux)" };

            await _downloadController.DownloadBinary(_server.TestServerUri("user-agent"));

            // Expected format is ProgramName/ProgramVersion followed by a space and the comment.
            Assert.Equal("DSAServiceCoreTests/1.0 (Linux)", _server.LastUserAgent);
        }

        [Fact]
        public async Task FailuresAreToldApart()
        {
            // A plain localhost URI that the fixture does not serve is expected to be rejected as
            // an invalid URI.
            await Assert.ThrowsAsync<InvalidUriException>(() => _downloadController.DownloadBinary(new Uri("http://localhost/data/en-US")));
            await Assert.ThrowsAsync<NoHashException>(() => _downloadController.DownloadBinary(_server.TestServerUri("no-hash")));
            await Assert.ThrowsAsync<NetworkRequestForbiddenException>(() => _downloadController.DownloadBinary(_server.TestServerUri("forbidden")));
            // The .invalid top-level domain is reserved and never resolves, so the lookup fails as
            // if offline.
            await Assert.ThrowsAsync<NoInternetException>(() => _downloadController.DownloadBinaryUsingCache(new Uri("https://data.invalid/data/en-US")));

            // A missing path is wrapped in DownloadBinaryException, with the underlying
            // HttpRequestException carrying the 404 status.
            var notFound = await Assert.ThrowsAsync<DownloadBinaryException>(() => _downloadController.DownloadBinaryUsingCache(_server.CloudDataUri("missing")));
            Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<HttpRequestException>(notFound.InnerException).StatusCode);
        }

        [Fact]
        public async Task WrongHashDeletesTheFile()
        {
            var fileName = Path.Combine(_dataDirectory, "wrong-hash.zip");
            // A file from an earlier download is already there, so the test can show it is removed
            // after the hash mismatch.
            File.WriteAllText(fileName, "earlier download");

            await Assert.ThrowsAsync<WrongDownloadHashException>(() => _downloadController.DownloadBinary(_server.TestServerUri("wrong-hash")));
            await Assert.ThrowsAsync<WrongDownloadHashException>(() => _downloadController.DownloadToFile(_server.TestServerUri("wrong-hash"), fileName));
            Assert.False(File.Exists(fileName));
        }
    }
}
