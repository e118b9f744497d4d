/*
 * Exceptions for the download path. Failed binary downloads and forbidden requests wrap their
 * cause, while a bad URI and a missing, empty or mismatched hash carry only a message.
 */
using System;

namespace Intel.DSA.CrossCommonCore.Models
{
    public class DownloadBinaryException : Exception
    {
        public DownloadBinaryException(string message, Exception inner) : base(message, inner) { }
    }

    public class NetworkRequestForbiddenException : Exception
    {
        public NetworkRequestForbiddenException(string message, Exception inner) : base(message, inner) { }
    }

    public class InvalidUriException : Exception
    {
        public InvalidUriException(string message) : base(message) { }
    }

    /// <summary>
    /// Separate types tell a response without a hash apart from one whose hash is empty.
    /// </summary>
    public class NoHashException : Exception
    {
        public NoHashException(string message) : base(message) { }
    }

    public class EmptyHashException : Exception
    {
        public EmptyHashException(string message) : base(message) { }
    }

    public class WrongDownloadHashException : Exception
    {
        public WrongDownloadHashException(string message) : base(message) { }
    }
}
