using System;

namespace Intel.DSA.CommonCore.Models
{
    /// <summary>
    /// Exception class allowing differentiation between when internet is really unavailable (as opposed to timeout, etc)
    /// </summary>
    public class NoInternetException : Exception
    {
        /// <summary>
        /// Parameterless form keeps the framework's default message, unlike the same-named
        /// telemetry type, whose parameterless form gives an empty one.
        /// </summary>
        public NoInternetException() { }
        public NoInternetException(string message) : base(message) { }
        public NoInternetException(string message, Exception inner) : base(message, inner) { }
    }
}
