/*
 * Mutable download result: the bytes, the Last-Modified time, the HTTP status, and whether the
 * cache supplied it.
 */
using System;
using System.Net;

namespace Intel.DSA.CommonCore.Models.Network
{
    public class DownloadWrapper
    {
        public byte[] Content { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public HttpStatusCode Status { get; set; }
        public bool FromCache { get; set; }
    }
}
