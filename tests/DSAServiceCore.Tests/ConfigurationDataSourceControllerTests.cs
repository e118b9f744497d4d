/*
 * xUnit tests of ConfigurationDataSourceController over zips that the Payloads helpers build in
 * memory. They cover reading the metadata and client version from a full payload, rejecting
 * metadata that fails validation, refusing another data version, and parsing the
 * latest-client-version document. They also cover building the cloud URIs for each environment and
 * language. No network is used.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Configuration;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CrossCommonCore.Rules.Enums;
using Xunit;

namespace DSAServiceCore.Tests
{
    public class ConfigurationDataSourceControllerTests
    {
        private static ConfigurationDataSourceController Open(byte[] zip)
        {
            // A null source URI is enough here, because these tests read only the zip's contents.
            return new ConfigurationDataSourceController(new ZipController(new MemoryStream(zip)), null);
        }

        [Fact]
        public async Task ReadsMetadataAndClientVersion()
        {
            // Payloads.Full builds a zip with metadata for payload p1 next to the named file; as
            // asserted below, that file is the only entry in PayloadFiles.
            var configuration = Open(Payloads.Full("p1", ("client-version.json", "{\"LatestClientVersion\":\"24.3.26\"}")));

            Assert.Equal("p1", (await configuration.GetConfigurationMetadataAsync()).PayloadId);
            Assert.Equal(new[] { "client-version.json" }, configuration.GetConfigurationMetadata().PayloadFiles);
            Assert.True(await configuration.DoesClientSupportDataVersion());
            // The three-part string 24.3.26 parses to Version(24, 3, 26), with Revision left
            // undefined.
            Assert.Equal(new Version(24, 3, 26), await configuration.GetCurrentDsaClientVersion());
        }

        [Fact]
        public async Task MetadataThatFailsIsValidIsRejected()
        {
            // A meta.json holding only DataVersion fails validation. Both metadata reads throw
            // JsonException, while the version check returns false instead of throwing.
            var configuration = Open(Payloads.Zip(("meta.json", "{\"DataVersion\":\"1.0\"}")));

            await Assert.ThrowsAsync<JsonException>(configuration.GetConfigurationMetadataAsync);
            Assert.Throws<JsonException>(() => configuration.GetConfigurationMetadata());
            Assert.False(await configuration.DoesClientSupportDataVersion());
        }

        [Fact]
        public async Task OtherDataVersionIsNotSupported()
        {
            // Meta produces valid metadata text, and changing its DataVersion from 1.0 to 2.0
            // leaves the rest valid, so only the version differs.
            var meta = Payloads.Meta("p1", null, "", "a.json").Replace("\"DataVersion\":\"1.0\"", "\"DataVersion\":\"2.0\"");

            Assert.False(await Open(Payloads.Zip(("meta.json", meta))).DoesClientSupportDataVersion());
        }

        [Fact]
        public async Task LatestClientVersionNeedsAVersion()
        {
            var latest = await ConfigurationDataSourceController.GetLatestClientVersion(Encoding.UTF8.GetBytes("{\"LatestClientVersion\":\"24.3.26\"}"));

            Assert.Equal("24.3.26", latest.LatestClientVersion);
            // An empty object has no LatestClientVersion and is rejected with JsonException.
            await Assert.ThrowsAsync<JsonException>(() => ConfigurationDataSourceController.GetLatestClientVersion(Encoding.UTF8.GetBytes("{}")));
        }

        [Fact]
        public void CloudUrisNameTheEnvironmentsHost()
        {
            // Prod uses the bare host and English maps to en-US; Dev adds a -dev suffix to the
            // first host label and German maps to de-DE.
            Assert.Equal(new Uri("https://dsadata.intel.com/data/en-US"),
                ConfigurationDataSourceController.GetConfigurationDataUri(SourceEnvironment.Prod, UserLanguage.English));
            Assert.Equal(new Uri("https://dsadata-dev.intel.com/data/de-DE"),
                ConfigurationDataSourceController.GetConfigurationDataUri(SourceEnvironment.Dev, UserLanguage.German));
            // The last path segment must be a four-part dotted version.
            Assert.Matches(@"^https://dsadata-dev\.intel\.com/installer/currentversion/\d+\.\d+\.\d+\.\d+$",
                ConfigurationDataSourceController.GetLatestVersionUri(SourceEnvironment.Dev).ToString());
        }
    }
}
