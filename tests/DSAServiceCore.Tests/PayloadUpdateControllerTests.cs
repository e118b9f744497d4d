/*
 * These tests check how PayloadUpdateController classifies downloaded bytes against the cached
 * payload id and the cached zip as None, Full, Patch, Invalid or Error, and what content it builds
 * for each case. The cached payload is p1 with three files. Patch builds a p1 to p2 update whose
 * hash argument lets each test make the result either match or fail. The remaining tests cover the
 * id rules on their own, hash and file-list mismatches, non-zip input and ApplyDiff on text it was
 * not made from.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using DSAServiceCore.Controllers;
using DSAServiceCore.Models;
using Xunit;

namespace DSAServiceCore.Tests
{
    public class PayloadUpdateControllerTests
    {
        private const string FROM_ITEMS = "{\"items\":[\"first\",\"second\",\"third\"]}";
        private const string TO_ITEMS = "{\"items\":[\"first\",\"changed\",\"third\"]}";

        private readonly PayloadUpdateController _controller = new PayloadUpdateController(null, null);
        /// <summary>
        /// The cached p1 payload; dropped.json is not listed by the patch meta and should disappear
        /// after patching.
        /// </summary>
        private readonly byte[] _cached = Payloads.Full("p1", ("items.json", FROM_ITEMS), ("kept.json", "kept"), ("dropped.json", "dropped"));

        private static byte[] Patch(string payloadHash)
        {
            // The meta lists items.json, kept.json and added.json, in that order, which is also
            // the order of the contents hashed for PayloadHash.
            var meta = Payloads.Meta("p2", "p1", payloadHash, "items.json", "kept.json", "added.json");
            // items.json arrives only as a diff, kept.json not at all so it must come from the
            // cache, and added.json arrives whole.
            return Payloads.Zip(("meta.json", meta), ("items.diff", Payloads.Diff(FROM_ITEMS, TO_ITEMS)), ("added.json", "added"));
        }

        private static string Read(byte[] zip, string name)
        {
            using var archive = new ZipArchive(new MemoryStream(zip));
            // ZipArchive.GetEntry returns null for a missing entry, so a missing file surfaces as
            // a NullReferenceException rather than an assertion failure.
            using var reader = new StreamReader(archive.GetEntry(name).Open());
            return reader.ReadToEnd();
        }

        [Fact]
        public async Task PatchIsAppliedToTheCachedPayload()
        {
            // The hash covers TO_ITEMS, "kept" and "added" concatenated, which is exactly the
            // patched files' contents in meta order, so the patch is accepted.
            var update = await _controller.GetPayloadUpdate("p1", Patch(Payloads.Hash(TO_ITEMS, "kept", "added")), _cached);

            Assert.Equal(PayloadUpdateType.Patch, update.UpdateType);
            Assert.Equal("p2", update.PayloadId);
            Assert.Equal("p2", _controller.GetPayloadId(update.Content));
            Assert.Equal(TO_ITEMS, Read(update.Content, "items.json"));
            Assert.Equal("kept", Read(update.Content, "kept.json"));
            Assert.Equal("added", Read(update.Content, "added.json"));
            using var archive = new ZipArchive(new MemoryStream(update.Content));
            Assert.DoesNotContain(archive.Entries, e => e.FullName == "dropped.json");
        }

        [Fact]
        public async Task FullAndUnchangedPayloads()
        {
            var full = Payloads.Full("p3", ("items.json", TO_ITEMS));

            // A full payload with a different id is passed through as is, with the bytes
            // unchanged.
            var update = await _controller.GetPayloadUpdate("p1", full, _cached);
            Assert.Equal(PayloadUpdateType.Full, update.UpdateType);
            Assert.Equal(full, update.Content);
            Assert.Equal("p3", await _controller.GetPayloadIdAsync(full));
            // "P3" against p3 still gives None, so the id comparison ignores case.
            Assert.Equal(PayloadUpdateType.None, (await _controller.GetPayloadUpdate("P3", full, _cached)).UpdateType);
        }

        [Fact]
        public void UpdateTypeFollowsThePayloadIds()
        {
            // Rules shown here: an equal id gives None; a new id with no from id gives Full; a
            // from id equal to the cached id gives Patch; any other from id gives Invalid.
            Assert.Equal(PayloadUpdateType.None, PayloadUpdateController.GetUpdateType(new ConfigurationMetadata { PayloadId = "p1" }, "p1"));
            Assert.Equal(PayloadUpdateType.Full, PayloadUpdateController.GetUpdateType(new ConfigurationMetadata { PayloadId = "p2" }, "p1"));
            Assert.Equal(PayloadUpdateType.Patch, PayloadUpdateController.GetUpdateType(new ConfigurationMetadata { PayloadId = "p2", PayloadFromId = "p1" }, "p1"));
            Assert.Equal(PayloadUpdateType.Invalid, PayloadUpdateController.GetUpdateType(new ConfigurationMetadata { PayloadId = "p2", PayloadFromId = "p0" }, "p1"));
        }

        [Fact]
        public async Task PatchWhoseHashDoesNotMatchIsInvalid()
        {
            // The hash is taken over FROM_ITEMS instead of TO_ITEMS, so the patched result cannot
            // match, and no content is returned.
            var update = await _controller.GetPayloadUpdate("p1", Patch(Payloads.Hash(FROM_ITEMS, "kept", "added")), _cached);

            Assert.Equal(PayloadUpdateType.Invalid, update.UpdateType);
            Assert.Null(update.Content);
        }

        [Fact]
        public async Task FullPayloadMissingAListedFileIsInvalid()
        {
            // b.json is listed but never added to the zip, so the full payload is incomplete even
            // though the hash of "a" matches.
            var meta = Payloads.Meta("p3", null, Payloads.Hash("a"), "a.json", "b.json");

            var update = await _controller.GetPayloadUpdate("p1", Payloads.Zip(("meta.json", meta), ("a.json", "a")), _cached);

            Assert.Equal(PayloadUpdateType.Invalid, update.UpdateType);
        }

        [Fact]
        public async Task BytesThatAreNoZipAreAnError()
        {
            var noZip = Encoding.UTF8.GetBytes("no zip");

            // Non-zip bytes are an Error rather than Invalid, and reading their id returns an
            // empty id instead of throwing.
            Assert.Equal(PayloadUpdateType.Error, (await _controller.GetPayloadUpdate("p1", noZip, _cached)).UpdateType);
            Assert.Equal(string.Empty, _controller.GetPayloadId(noZip));
        }

        [Fact]
        public void DiffThatDoesNotFitIsRefused()
        {
            var diff = Encoding.UTF8.GetBytes(Payloads.Diff(FROM_ITEMS, TO_ITEMS));

            Assert.Equal(TO_ITEMS, Encoding.UTF8.GetString(PayloadUpdateController.ApplyDiff(Encoding.UTF8.GetBytes(FROM_ITEMS), diff)));
            // ThrowsAny accepts any exception type, since only the refusal itself is asserted.
            Assert.ThrowsAny<System.Exception>(() => PayloadUpdateController.ApplyDiff(Encoding.UTF8.GetBytes("something else entirely"), diff));
        }
    }
}
