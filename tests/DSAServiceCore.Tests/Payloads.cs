/*
 * Static helpers build payload zips in memory. Full combines them by hashing the file contents in
 * order, listing the file names in a serialized meta.json and placing that meta first in the zip.
 * Diff produces the textual patch that patch payloads carry. TestSettings and TestTime give the
 * download cache a fixed data directory, the Prod environment and the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiffMatchPatch;
using DSAServiceCore.Models;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Interfaces;

namespace DSAServiceCore.Tests
{
    /// <summary>
    /// Builds the small payload zips the tests need, laid out as the configuration data server sends them.
    /// </summary>
    internal static class Payloads
    {
        public static byte[] Zip(params (string Name, string Content)[] files)
        {
            using var stream = new MemoryStream();
            // leaveOpen keeps the stream readable after the archive is disposed, and the archive
            // must be disposed before ToArray so its central directory is written.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, content) in files)
                {
                    // StreamWriter writes UTF-8 without a byte order mark, so the stored bytes
                    // match what Hash encodes.
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(content);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Every field but the id, from id, file list and hash is fixed; a null payloadFromId is
        /// what makes the metadata a full payload rather than a patch.
        /// </summary>
        public static string Meta(string payloadId, string payloadFromId, string payloadHash, params string[] payloadFiles)
        {
            return JsonSerializer.Serialize(new ConfigurationMetadata
            {
                DataVersion = "1.0",
                Created = new DateTime(2026, 12, 1),
                SourceEnvironment = "Prod",
                AppName = "Test",
                Location = "en-US",
                DataBuilderVersion = "1.0",
                PayloadId = payloadId,
                PayloadFromId = payloadFromId,
                PayloadFiles = payloadFiles.ToList(),
                PayloadHash = payloadHash
            });
        }

        /// <summary>
        /// The upper-case SHA-1 of the files' contents in order, as meta.json's PayloadHash holds it.
        /// </summary>
        public static string Hash(params string[] contents)
        {
            // Because the contents are joined before hashing, ("ab", "c") and ("a", "bc") give the
            // same hash; only the concatenated text matters.
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Concat(contents))));
        }

        public static byte[] Full(string payloadId, params (string Name, string Content)[] files)
        {
            // The file list names only the given files, never meta.json itself.
            var meta = Meta(payloadId, null, Hash(files.Select(f => f.Content).ToArray()), files.Select(f => f.Name).ToArray());
            return Zip(files.Prepend(("meta.json", meta)).ToArray());
        }

        public static string Diff(string from, string to)
        {
            var diffMatchPatch = new diff_match_patch();
            // patch_toText turns the computed patches into the text form that is later parsed back
            // when the diff is applied.
            return diffMatchPatch.patch_toText(diffMatchPatch.patch_make(from, to));
        }

        public static string CreateTempDirectory()
        {
            // The prefix only makes the directory recognizable; the rest of its name is made
            // unique.
            return Directory.CreateTempSubdirectory("dsa-tests-").FullName;
        }
    }

    internal class TestSettings : ISettingsRead
    {
        private readonly string _dataDirectory;

        public TestSettings(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
        }

        public string GetDsaDataDirectory() => _dataDirectory;
        public SourceEnvironment GetSourceEnvironment() => SourceEnvironment.Prod;
    }

    internal class TestTime : ITime
    {
        /// <summary>
        /// Set once when constructed, so every read gives the same instant unless a test assigns
        /// another.
        /// </summary>
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }
}
