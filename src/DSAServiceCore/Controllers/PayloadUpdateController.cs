/*
 * Turns a downloaded payload archive into the bytes the caller should keep, compared against the
 * payload it already has cached. GetPayloadUpdate reads the update's metadata and picks a case
 * with GetUpdateType. In the None case nothing is returned. In the Full case the update is checked
 * and returned as given. In the Patch case ApplyPatch rebuilds the cached archive in memory from
 * whole files and text diffs, then checks the result against the metadata hash. Invalid input and
 * other failures are not thrown to the caller; each comes back as an Invalid or Error result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Telemetry;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DSAServiceCore.Controllers.Configuration;
using DSAServiceCore.Interfaces;
using DSAServiceCore.Models;
using DiffMatchPatch;

namespace DSAServiceCore.Controllers
{
    public class PayloadUpdateController
    {
        private readonly ILogging _logging;
        private readonly ITelemetry _telemetry;

        /// <summary>
        /// Name of the metadata entry. ApplyPatch always processes it, and ConcatenatePayloadBytes
        /// leaves it out of both the file count and the hashed bytes.
        /// </summary>
        private const string META_DATA_FILE_NAME = "meta.json";

        public PayloadUpdateController(ILogging logging, ITelemetry telemetry)
        {
            _logging = logging;
            _telemetry = telemetry;
        }

        /// <summary>
        /// Both byte arrays are copied into memory streams so the archives can be read, and in the
        /// Patch case the cached one can be rewritten in place. A null array throws at Length and
        /// ends up as an Error result.
        /// </summary>
        public async Task<PayloadUpdate> GetPayloadUpdate(string cachedPayloadId, byte[] updateContent, byte[] cachedPayloadContent)
        {
            try
            {
                using (var updateMemoryStream = new MemoryStream())
                using (var cachedPayloadMemoryStream = new MemoryStream())
                {
                    updateMemoryStream.Write(updateContent, 0, updateContent.Length);
                    cachedPayloadMemoryStream.Write(cachedPayloadContent, 0, cachedPayloadContent.Length);

                    var updateZipController = new ZipController(updateMemoryStream);
                    var updateConfigurationDataSource = new ConfigurationDataSourceController(updateZipController, null);

                    var updateMetadata = await updateConfigurationDataSource.GetConfigurationMetadataAsync();
                    // Example: cached "A", update PayloadId "B" and PayloadFromId "A" gives Patch.
                    var updateType = GetUpdateType(updateMetadata, cachedPayloadId);

                    switch (updateType)
                    {
                        case PayloadUpdateType.None:
                            _logging?.TraceInformation($"No update to: {updateMetadata.PayloadId} from: {cachedPayloadId}", GetType(), nameof(GetPayloadUpdate));
                            return new PayloadUpdate(null, null, PayloadUpdateType.None);

                        case PayloadUpdateType.Full:
                            _logging?.TraceInformation($"Full payload update to: {updateMetadata.PayloadId} from: {cachedPayloadId}", GetType(), nameof(GetPayloadUpdate));

                            // List.Contains is an exact, case-sensitive match, so each metadata
                            // name must appear with the same spelling in the update archive.
                            foreach (var payloadFile in updateMetadata.PayloadFiles)
                            {
                                if (!updateZipController.GetFileNames().Contains(payloadFile))
                                {
                                    throw new PayloadUpdateInvalidException($"File {payloadFile} exists in new payload metadata but does not exist in the new payload file set.");
                                }
                            }

                            // A full update is handed back as the unchanged update bytes. Only the
                            // update's file set is checked here, not its hash.
                            return new PayloadUpdate(updateMetadata.PayloadId, updateContent, PayloadUpdateType.Full);

                        case PayloadUpdateType.Patch:
                            _logging?.TraceInformation($"Patch update to: {updateMetadata.PayloadId} from: {cachedPayloadId}", GetType(), nameof(GetPayloadUpdate));

                            var patchBytes = await ApplyPatch(updateMetadata, updateZipController, cachedPayloadMemoryStream);

                            return new PayloadUpdate(updateMetadata.PayloadId, patchBytes, PayloadUpdateType.Patch);

                        default:
                            _logging?.TraceError($"Invalid update to: {updateMetadata.PayloadId} from: {cachedPayloadId}", GetType(), nameof(GetPayloadUpdate));
                            return new PayloadUpdate(null, null, PayloadUpdateType.Invalid);
                    }
                }
            }
            catch (PayloadUpdateInvalidException updateEx)
            {
                // Logging and telemetry are wrapped so that a failure while reporting cannot
                // replace the result returned below.
                try
                {
                    _logging?.TraceError(updateEx, GetType(), nameof(GetPayloadUpdate));
                    _telemetry?.RecordException(new InvalidPayloadUpdateException(updateEx.Message), GetType(), false, nameof(GetPayloadUpdate));
                }
                catch { }

                return new PayloadUpdate(null, null, PayloadUpdateType.Invalid);
            }
            catch (Exception ex)
            {
                try
                {
                    _logging?.TraceError(ex, GetType(), nameof(GetPayloadUpdate));
                    _telemetry?.RecordException(new ErrorPayloadUpdateException(ex.Message), GetType(), false, nameof(GetPayloadUpdate));
                }
                catch { }

                return new PayloadUpdate(null, null, PayloadUpdateType.Error);
            }
        }
        /// <summary>
        /// Reads only the metadata's PayloadId. Any failure, including null content, is logged and
        /// gives an empty string instead of an exception.
        /// </summary>
        public async Task<string> GetPayloadIdAsync(byte[] content)
        {
            try
            {
                using (var memoryStream = new MemoryStream(content))
                {
                    var configurationDataSourceController = new ConfigurationDataSourceController(new ZipController(memoryStream), null);
                    var metadata = await configurationDataSourceController.GetConfigurationMetadataAsync();
                    return metadata.PayloadId;
                }
            }
            catch (Exception ex)
            {
                _logging?.TraceError(ex, GetType(), nameof(GetPayloadIdAsync));
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Get the payload ID from the configuration metadata in the zip archive
        /// </summary>
        public string GetPayloadId(byte[] content)
        {
            // This is the synchronous form of GetPayloadIdAsync and has the same empty-string
            // result on failure.
            try
            {
                using (var memoryStream = new MemoryStream(content))
                {
                    var configurationDataSourceController = new ConfigurationDataSourceController(new ZipController(memoryStream), null);
                    var metadata = configurationDataSourceController.GetConfigurationMetadata();
                    return metadata.PayloadId;
                }
            }
            catch (Exception ex)
            {
                _logging?.TraceError(ex, GetType(), nameof(GetPayloadId));
                return string.Empty;
            }
        }

        /// <summary>
        /// All id comparisons ignore case. Examples with cached "A": update "a" gives None; update
        /// "B" with no PayloadFromId gives Full; update "B" from "A" gives Patch; update "B" from
        /// "C" gives Invalid.
        /// </summary>
        internal static PayloadUpdateType GetUpdateType(ConfigurationMetadata updateMetadata, string cachedPayloadId)
        {
            if (string.Equals(cachedPayloadId, updateMetadata.PayloadId, StringComparison.OrdinalIgnoreCase))
            {
                return PayloadUpdateType.None;
            }

            // An update with no base id is a complete payload, so it applies whatever is cached.
            if (string.IsNullOrEmpty(updateMetadata.PayloadFromId) && !string.Equals(cachedPayloadId, updateMetadata.PayloadId, StringComparison.OrdinalIgnoreCase))
            {
                return PayloadUpdateType.Full;
            }

            if (string.Equals(cachedPayloadId, updateMetadata.PayloadFromId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(cachedPayloadId, updateMetadata.PayloadId, StringComparison.OrdinalIgnoreCase))
            {
                return PayloadUpdateType.Patch;
            }

            return PayloadUpdateType.Invalid;
        }

        internal bool IsDiff(string fileName)
        {
            // The ordinal test used here matches a lowercase ".diff" suffix only.
            return fileName.EndsWith(".diff");
        }

        internal string ConvertFileNameToDiff(string fileName)
        {
            // Example: "config.json" becomes "config.diff". This is the name ApplyPatch looks for
            // when a file arrives as a diff.
            return Path.ChangeExtension(fileName, ".diff");
        }

        internal void UpdateEntry(ZipArchiveEntry entry, byte[] newContents)
        {
            using (var entryStream = entry.Open())
            {
                // The entry is truncated first, so new content that is shorter than the old
                // content leaves no old bytes at the end.
                entryStream.SetLength(0);

                using (var writeStream = new StreamWriter(entryStream))
                {
                    // The bytes go straight to the base stream, so the StreamWriter adds no text
                    // encoding. Its Flush pushes out the written data before the entry stream
                    // closes.
                    writeStream.BaseStream.Write(newContents, 0, newContents.Length);
                    writeStream.Flush();
                }
            }

            // Setting the timestamp can fail, and that failure is ignored. The content already
            // written still stands.
            try
            {
                entry.LastWriteTime = DateTimeOffset.Now;
            }
            catch
            {
            }
        }

        internal void AddNewEntry(ZipArchive zipArchive, string fileName, byte[] contents)
        {
            var newEntry = zipArchive.CreateEntry(fileName);

            using (var writeStream = new StreamWriter(newEntry.Open()))
            {
                writeStream.BaseStream.Write(contents, 0, contents.Length);
            }
        }

        /// <summary>
        /// Builds the bytes that get hashed by joining entry contents in the order of
        /// orderedFileNames. Example: entries "a" = "x" and "b" = "yz" with order [a, b] give the
        /// bytes of "xyz".
        /// </summary>
        internal byte[] ConcatenatePayloadBytes(ZipArchive zipArchive, List<string> orderedFileNames)
        {
            var fileBytesArray = Array.Empty<byte>();

            // The archive's non-metadata entries must equal the list in number. Together with the
            // per-name check below, this makes the archive hold exactly the listed files.
            if (zipArchive.Entries.Count(x => x.FullName != META_DATA_FILE_NAME) != orderedFileNames.Count)
            {
                throw new PayloadUpdateInvalidException("Number of files in updated payload does not match the metadata file set");
            }

            for (int i = 0; i < orderedFileNames.Count; i++)
            {
                var fileName = orderedFileNames[i];
                if (fileName != META_DATA_FILE_NAME)
                {
                    if (!zipArchive.Entries.Any(x => x.FullName == fileName))
                    {
                        throw new PayloadUpdateInvalidException($"Updated payload is missing {fileName}");
                    }

                    using (var entryStream = zipArchive.GetEntry(fileName).Open())
                    using (var fromFileByteStream = new MemoryStream())
                    {
                        entryStream.CopyTo(fromFileByteStream);

                        fileBytesArray = fileBytesArray.Concat(fromFileByteStream.ToArray()).ToArray();
                    }
                }
            }

            return fileBytesArray;
        }

        internal static string GetSha1HashString(byte[] inputBytes)
        {
            var builder = new StringBuilder();

            // Each hash byte becomes two uppercase hex digits. For example, 0x0A then 0xFF give
            // "0AFF", so a full hash is 40 characters.
            foreach (var byteEntry in GetSha1Hash(inputBytes))
            {
                builder.Append(byteEntry.ToString("X2"));
            }

            return builder.ToString();
        }

        internal static byte[] GetSha1Hash(byte[] inputBytes)
        {
            return SHA1.Create().ComputeHash(inputBytes);
        }

        /// <summary>
        /// Both inputs are decoded as UTF-8 text. The diff is parsed as diff-match-patch patch text
        /// and applied to the original text.
        /// </summary>
        public static byte[] ApplyDiff(byte[] fromFileBytes, byte[] diffFileBytes)
        {
            var fromFileString = System.Text.Encoding.UTF8.GetString(fromFileBytes);
            var diffFileString = System.Text.Encoding.UTF8.GetString(diffFileBytes);

            var diffMatchPatch = new diff_match_patch();
            var patches = diffMatchPatch.patch_fromText(diffFileString);

            var result = diffMatchPatch.patch_apply(patches, fromFileString);

            // patch_apply returns the patched text and one flag per patch. A result is accepted
            // only when every patch applied.
            if (result.Length >= 2)
            {
                var targetFileString = (string)result[0];
                if (((bool[])result[1]).Any(patchResult => !patchResult))
                {
                    // This is a plain Exception, so GetPayloadUpdate reports it as Error, not
                    // Invalid.
                    throw new Exception("Not all patches were applied");
                }

                return System.Text.Encoding.UTF8.GetBytes(targetFileString);
            }
            else
            {
                throw new Exception("Unexpected result set returned by patch_apply");
            }
        }

        /// <summary>
        /// Rewrites the cached archive inside its stream to match the update and returns the new
        /// archive bytes. Any content problem is raised as PayloadUpdateInvalidException.
        /// </summary>
        private async Task<byte[]> ApplyPatch(ConfigurationMetadata updateMetadata, ZipController updateZipController, MemoryStream cachedPayloadMemoryStream)
        {
            // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing
            // the archive writes the changes into the stream, and that must happen before ToArray
            // below.
            using (var finalArchive = new ZipArchive(cachedPayloadMemoryStream, ZipArchiveMode.Update, leaveOpen: true))
            {
                // For all files we have in the update
                // Find matching file in cached payload
                // Apply update file if it exists
                // Update archive

                var cachedPayloadZipController = new ZipController(cachedPayloadMemoryStream);
                var cachedPayloadConfigurationDataSource = new ConfigurationDataSourceController(cachedPayloadZipController, null);
                await cachedPayloadConfigurationDataSource.GetConfigurationMetadataAsync();

                // This is a copy of the metadata list, so adding meta.json does not change
                // updateMetadata.PayloadFiles, which is used later for the hash.
                var processedFiles = updateMetadata.PayloadFiles.ToList();

                if (!processedFiles.Contains(META_DATA_FILE_NAME))
                {
                    processedFiles.Add(META_DATA_FILE_NAME);
                }

                foreach (var metaPayloadFileName in processedFiles)
                {
                    // The whole file and its ".diff" form are both accepted. The first one in
                    // update-archive order wins. A listed file with neither form in the update
                    // stays as cached.
                    var updateFileName = updateZipController.GetFileNames().FirstOrDefault(x => x == metaPayloadFileName || x == ConvertFileNameToDiff(metaPayloadFileName));
                    if (updateFileName != null)
                    {
                        if (IsDiff(updateFileName))
                        {
                            // A diff needs its base file. The base is checked for by exact name in
                            // the cached archive.
                            if (!cachedPayloadZipController.GetFileNames().Any(x => x == metaPayloadFileName))
                            {
                                throw new PayloadUpdateInvalidException($"File {updateFileName} is a diff, but the original file cannot be found in the existing payload.");
                            }

                            byte[] patchFileBytes;

                            using (var cachedFileStream = new StreamReader(cachedPayloadZipController.GetFile(metaPayloadFileName)))
                            using (var updateFileStream = new StreamReader(updateZipController.GetFile(updateFileName)))
                            {
                                // Both files are read as text and converted back to UTF-8 bytes
                                // for ApplyDiff.
                                patchFileBytes = ApplyDiff(System.Text.Encoding.UTF8.GetBytes(cachedFileStream.ReadToEnd()), System.Text.Encoding.UTF8.GetBytes(updateFileStream.ReadToEnd()));
                            }

                            var updatableEntry = finalArchive.GetEntry(metaPayloadFileName);

                            UpdateEntry(updatableEntry, patchFileBytes);
                        }
                        else
                        {
                            // It's a straight file copy
                            var updatableEntry = finalArchive.GetEntry(updateFileName);

                            using (var updateFileStream = updateZipController.GetFile(updateFileName))
                            using (var updateMemoryStream = new MemoryStream())
                            {
                                updateFileStream.CopyTo(updateMemoryStream);
                                var updateFileBytes = updateMemoryStream.ToArray();

                                // A whole file either replaces the entry with the same name or is
                                // added when the cached payload lacks it.
                                if (updatableEntry != null)
                                {
                                    UpdateEntry(updatableEntry, updateFileBytes);
                                }
                                else
                                {
                                    AddNewEntry(finalArchive, updateFileName, updateFileBytes);
                                }
                            }
                        }
                    }
                }

                // Cached files outside the metadata list, with meta.json counted as listed, are
                // removed so the result holds only the new payload's files.
                foreach (var cachedFileName in cachedPayloadZipController.GetFileNames())
                {
                    if (!processedFiles.Any(x => x == cachedFileName))
                    {
                        finalArchive.GetEntry(cachedFileName).Delete();
                    }
                }

                // The hash covers the listed files in metadata order, without meta.json. It is
                // compared case-sensitively with PayloadHash, so the stored hash must use
                // uppercase hex.
                var newGeneratedHashString = GetSha1HashString(ConcatenatePayloadBytes(finalArchive, updateMetadata.PayloadFiles));
                if (newGeneratedHashString != updateMetadata.PayloadHash)
                {
                    throw new PayloadUpdateInvalidException("Newly generated hash does not match the payload hash.");
                }
            }

            return cachedPayloadMemoryStream.ToArray();
        }
    }
}
