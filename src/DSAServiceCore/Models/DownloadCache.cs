/*
 * One cached download: its bytes, payload id, and the timestamps that DownloadController sends and
 * refreshes.
 */
using System;

namespace DSAServiceCore.Models
{
    public class DownloadCache
    {
        public string PayloadId { get; set; }
        public string FileName { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public DateTimeOffset LastRetrieved { get; set; }
        public byte[] Content { get; set; }
    }
}
