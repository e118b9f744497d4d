/*
 * Holds the fields read from meta.json; both metadata readers throw JsonException when IsValid
 * fails.
 */
using System;
using System.Collections.Generic;

namespace DSAServiceCore.Models
{
    public class ConfigurationMetadata
    {
        public string DataVersion { get; set; }
        public DateTime Created { get; set; }
        public string SourceEnvironment { get; set; }
        public string AppName { get; set; }
        public string Location { get; set; }
        public string DataBuilderVersion { get; set; }

        public string PayloadId { get; set; }
        public string PayloadFromId { get; set; }
        public List<string> PayloadFiles { get; set; }
        public string PayloadHash { get; set; }

        /// <summary>
        /// The payload fields other than PayloadId may be null. Created must differ from
        /// DateTime.MinValue, the value it keeps when the date is absent.
        /// </summary>
        public bool IsValid()
        {
            return DataVersion != null && Created != DateTime.MinValue && SourceEnvironment != null &&
                   AppName != null && Location != null && DataBuilderVersion != null && PayloadId != null;
        }
    }
}
