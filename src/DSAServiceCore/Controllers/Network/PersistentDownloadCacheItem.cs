/*
 * Holds one download cache entry. The base type carries only the fields written to the JSON index,
 * and the derived type adds content bytes and a payload id, which never go into the index.
 */
using System;

namespace DSAServiceCore.Controllers.Network
{
    public class PersistentDownloadCacheItem : PersistentDownloadCacheInfo
    {
        public string PayloadId { get; set; }
        public byte[] Content { get; set; }

        public PersistentDownloadCacheItem() { }
        /// <summary>
        /// Copies the index fields from info and takes PayloadId and Content from the caller.
        /// </summary>
        public PersistentDownloadCacheItem(PersistentDownloadCacheInfo info, string payloadId, byte[] content)
        {
            this.Uri = info.Uri;
            this.FileName = info.FileName;
            this.PayloadId = payloadId;
            this.LastModified = info.LastModified;
            this.LastRetrieved = info.LastRetrieved;
            this.Content = content;
        }
    }
    public class PersistentDownloadCacheInfo
    {
        public string Uri { get; set; }
        public string FileName { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public DateTimeOffset LastRetrieved { get; set; }

        public PersistentDownloadCacheInfo()
        {
        }
    }
}
