/*
 * Declares fifteen exception types that add nothing to System.Exception beyond their own type, so
 * callers can tell these failures apart only by catching the specific class. Each type repeats the
 * same three constructors: one with no arguments that sets an empty message, one taking a message,
 * and one taking a message plus an inner exception. All derive directly from Exception with no
 * shared intermediate base, so a handler that wants to treat several of them alike must list each
 * one or catch Exception itself.
 */
using System;

namespace Intel.DSA.CommonCore.Models.Telemetry
{
    public class SessionErrorTelemetryException : Exception
    {
        /// <summary>
        /// Passing string.Empty to the base makes Message an empty string rather than the runtime's
        /// generic default text, and every other type here repeats this pattern.
        /// </summary>
        public SessionErrorTelemetryException() : base(string.Empty) { }
        public SessionErrorTelemetryException(string message) : base(message) { }
        /// <summary>
        /// Keeps the causing exception as InnerException, so its type and stack trace survive when
        /// a lower-level failure is rethrown as this type; the same overload exists on every class
        /// below.
        /// </summary>
        public SessionErrorTelemetryException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The three PopulateSession types share a name prefix but no base class, so a catch for one of
    /// them lets the other two propagate.
    /// </summary>
    public class PopulateSessionIntelSystemLookupFailedException : Exception
    {
        public PopulateSessionIntelSystemLookupFailedException() : base(string.Empty) { }
        public PopulateSessionIntelSystemLookupFailedException(string message) : base(message) { }
        public PopulateSessionIntelSystemLookupFailedException(string message, Exception inner) : base(message, inner) { }
    }

    public class PopulateSessionIntelSystemStateChangedException : Exception
    {
        public PopulateSessionIntelSystemStateChangedException() : base(string.Empty) { }
        public PopulateSessionIntelSystemStateChangedException(string message) : base(message) { }
        public PopulateSessionIntelSystemStateChangedException(string message, Exception inner) : base(message, inner) { }
    }

    public class PopulateSessionDateComparisonException : Exception
    {
        public PopulateSessionDateComparisonException() : base(string.Empty) { }
        public PopulateSessionDateComparisonException(string message) : base(message) { }
        public PopulateSessionDateComparisonException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Separate class from Intel.DSA.CommonCore.Models.NoInternetException despite the identical
    /// name; a catch clause for one does not catch the other, so the namespace in scope decides
    /// which type is thrown or caught.
    /// </summary>
    public class NoInternetException : Exception
    {
        public NoInternetException() : base(string.Empty) { }
        public NoInternetException(string message) : base(message) { }
        public NoInternetException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// RestUnsupportedVerbException and RestWaitingForRebootException are likewise unrelated
    /// siblings under Exception.
    /// </summary>
    public class RestUnsupportedVerbException : Exception
    {
        public RestUnsupportedVerbException() : base(string.Empty) { }
        public RestUnsupportedVerbException(string message) : base(message) { }
        public RestUnsupportedVerbException(string message, Exception inner) : base(message, inner) { }
    }

    public class RestWaitingForRebootException : Exception
    {
        public RestWaitingForRebootException() : base(string.Empty) { }
        public RestWaitingForRebootException(string message) : base(message) { }
        public RestWaitingForRebootException(string message, Exception inner) : base(message, inner) { }
    }

    public class HashBlankOrNullException : Exception
    {
        public HashBlankOrNullException() : base(string.Empty) { }
        public HashBlankOrNullException(string message) : base(message) { }
        public HashBlankOrNullException(string message, Exception inner) : base(message, inner) { }
    }

    public class ProductIdNotFoundException : Exception
    {
        public ProductIdNotFoundException() : base(string.Empty) { }
        public ProductIdNotFoundException(string message) : base(message) { }
        public ProductIdNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The two Settings exceptions also have no common base, so code that handles settings failures
    /// as a group must catch both.
    /// </summary>
    public class SettingsInvalidFolderTypeException : Exception
    {
        public SettingsInvalidFolderTypeException() : base(string.Empty) { }
        public SettingsInvalidFolderTypeException(string message) : base(message) { }
        public SettingsInvalidFolderTypeException(string message, Exception inner) : base(message, inner) { }
    }

    public class SettingsObjectBuilderFailedException : Exception
    {
        public SettingsObjectBuilderFailedException() : base(string.Empty) { }
        public SettingsObjectBuilderFailedException(string message) : base(message) { }
        public SettingsObjectBuilderFailedException(string message, Exception inner) : base(message, inner) { }
    }

    public class IcipPathNotFoundException : Exception
    {
        public IcipPathNotFoundException() : base(string.Empty) { }
        public IcipPathNotFoundException(string message) : base(message) { }
        public IcipPathNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class DownloadCacheEmptyException : Exception
    {
        public DownloadCacheEmptyException() : base(string.Empty) { }
        public DownloadCacheEmptyException(string message) : base(message) { }
        public DownloadCacheEmptyException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// InvalidPayloadUpdateException and ErrorPayloadUpdateException are independent types;
    /// catching one leaves the other to propagate to the next handler.
    /// </summary>
    public class InvalidPayloadUpdateException : Exception
    {
        public InvalidPayloadUpdateException() : base(string.Empty) { }
        public InvalidPayloadUpdateException(string message) : base(message) { }
        public InvalidPayloadUpdateException(string message, Exception inner) : base(message, inner) { }
    }

    public class ErrorPayloadUpdateException : Exception
    {
        public ErrorPayloadUpdateException() : base(string.Empty) { }
        public ErrorPayloadUpdateException(string message) : base(message) { }
        public ErrorPayloadUpdateException(string message, Exception inner) : base(message, inner) { }
    }
}
