/*
 * Reports where the data directory lies and which source environment the settings file selects.
 * The data directory is a fixed folder under the machine-wide application data folder.
 * GetSourceEnvironment reads settings.json from that folder on every call, with nothing cached.
 */
using System;
using System.IO;
using System.Text.Json;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Interfaces;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    public class SettingsReadController : ISettingsRead
    {
        private const string SETTINGS_FILE_NAME = "settings.json";

        public string GetDsaDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "DSA");
        }

        /// <summary>
        /// Reads SourceEnvironment from settings.json in the data directory; Prod when it is not set.
        /// </summary>
        public SourceEnvironment GetSourceEnvironment()
        {
            var settingsFilePath = Path.Combine(GetDsaDataDirectory(), SETTINGS_FILE_NAME);
            if (!File.Exists(settingsFilePath))
            {
                return SourceEnvironment.Prod;
            }

            // The whole file is read on each call; text that is not valid JSON throws
            // JsonException here.
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsFilePath));
            if (!settings.RootElement.TryGetProperty(nameof(SourceEnvironment), out var environment))
            {
                return SourceEnvironment.Prod;
            }

            // Case-insensitive, so "dev" and "DEV" both give Dev; a name matching no member throws
            // ArgumentException.
            return Enum.Parse<SourceEnvironment>(environment.GetString(), true);
        }
    }
}
