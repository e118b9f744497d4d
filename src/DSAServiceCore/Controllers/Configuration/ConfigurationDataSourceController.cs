/*
 * Reads and validates JSON configuration files from an injected file source, and builds the
 * service's cloud URIs. Instance methods fetch a named file (meta.json or client-version.json)
 * from the file source and deserialize it. They throw JsonException when the model's IsValid check
 * fails, and DoesClientSupportDataVersion turns any such failure into false. The static members
 * need no instance state: one parses version JSON from a byte array, and two compose https URLs
 * from the environment's cloud hostname.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Helpers;
using Intel.DSA.CrossCommonCore.Controllers;
using Intel.DSA.CrossCommonCore.Rules.Enums;
using DSAServiceCore.Interfaces;

using DSAServiceCore.Models;

namespace DSAServiceCore.Controllers.Configuration
{
    public class ConfigurationDataSourceController : IConfigurationDataSource
    {
        private readonly IDataFileSource _dataFileSource;
        /// <summary>
        /// Only metadata whose DataVersion equals this string exactly is accepted, so a value such
        /// as "1.0.1" or "1" yields false.
        /// </summary>
        private readonly string _clientSupportedDataVersion = "1.0";

        /// <summary>
        /// Leaves _dataFileSource and SourceUri null; the methods that read files need the other
        /// constructor.
        /// </summary>
        public ConfigurationDataSourceController()
        {
        }

        public ConfigurationDataSourceController(IDataFileSource dataFileSource, Uri sourceUri)
        {
            _dataFileSource = dataFileSource;
            SourceUri = sourceUri;
        }

        public Uri SourceUri { get; private set; }

        /// <summary>
        /// Any exception from fetching, parsing or validating meta.json is swallowed and reported
        /// as false, the same answer as a version mismatch.
        /// </summary>
        public async Task<bool> DoesClientSupportDataVersion()
        {
            try
            {
                ConfigurationMetadata meta = await GetConfigurationMetadataAsync();
                return meta.DataVersion == _clientSupportedDataVersion;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Parses JSON already held in memory, whereas GetCurrentDsaClientVersion reads
        /// client-version.json from the file source; both throw JsonException when
        /// LatestClientVersion is missing.
        /// </summary>
        public static async Task<ClientVersion> GetLatestClientVersion(byte[] latestVersionData)
        {
            using var clientVersionJson = new MemoryStream(latestVersionData);
            var version = await ParseJson<ClientVersion>(clientVersionJson);
            if (!version.IsValid())
            {
                throw new JsonException();
            }

            return version;
        }

        public async Task<Version> GetCurrentDsaClientVersion()
        {
            // Get latest version data
            using var clientVersionJson = _dataFileSource.GetFile("client-version.json");
            var version = await ParseJson<ClientVersion>(clientVersionJson);
            if (!version.IsValid())
            {
                throw new JsonException();
            }

            // DSA version is X.Y.Z, convert it so that can be compared to our version string (X.Y.Z.Zz)
            return new Version(version.LatestClientVersion);
        }

        public async Task<ConfigurationMetadata> GetConfigurationMetadataAsync()
        {
            using var metaJson = _dataFileSource.GetFile("meta.json");
            var configMeta = await ParseJson<ConfigurationMetadata>(metaJson);
            if (!configMeta.IsValid())
            {
                throw new JsonException();
            }

            return configMeta;
        }

        /// <summary>
        /// Synchronous counterpart of GetConfigurationMetadataAsync, reading the same file with the
        /// same validation.
        /// </summary>
        public ConfigurationMetadata GetConfigurationMetadata()
        {
            using var metaJson = _dataFileSource.GetFile("meta.json");
            var configMeta = JsonSerializer.Deserialize<ConfigurationMetadata>(metaJson);
            if (!configMeta.IsValid())
            {
                throw new JsonException();
            }

            return configMeta;
        }

        public static Uri GetConfigurationDataUri(SourceEnvironment env, UserLanguage lang)
        {
            string cloudHostname = InstallationHelpers.GetCloudHostname(env);
            string langString = BaseLocalizationController.GetLanguageString(lang);
            return new Uri("https://" + cloudHostname + "/data/" + langString);
        }

        public static Uri GetLatestVersionUri(SourceEnvironment env)
        {
            string cloudHostname = InstallationHelpers.GetCloudHostname(env);
            return new Uri($"https://{cloudHostname}/installer/currentversion/{Common.DsaVersion}");
        }

        private static async ValueTask<T> ParseJson<T>(Stream json)
        {
            return await JsonSerializer.DeserializeAsync<T>(json);
        }
    }
}
