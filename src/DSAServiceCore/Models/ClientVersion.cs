/*
 * Holds parsed client version JSON; IsValid requires only LatestClientVersion, not the release
 * date.
 */
using System;

namespace DSAServiceCore.Models
{
    public class ClientVersion
    {
        public string LatestClientVersion { get; set; }
        public DateTimeOffset LatestClientReleaseDate { get; set; }

        public bool IsValid()
        {
            return LatestClientVersion != null;
        }
    }
}
