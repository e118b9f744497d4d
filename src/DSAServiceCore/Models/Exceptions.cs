/*
 * Exceptions for an invalid payload update and for zip failures; only the update exception carries
 * just a message, while the three zip exceptions wrap the underlying exception as inner.
 */
using System;

namespace DSAServiceCore.Models
{
    public class PayloadUpdateInvalidException : Exception
    {
        public PayloadUpdateInvalidException(string message) : base(message) { }
    }

    public class InvalidZipException : Exception
    {
        public InvalidZipException(string message, Exception inner) : base(message, inner) { }
    }

    public class ZipSearchException : Exception
    {
        public ZipSearchException(string message, Exception inner) : base(message, inner) { }
    }

    public class ZipReadException : Exception
    {
        public ZipReadException(string message, Exception inner) : base(message, inner) { }
    }
}
