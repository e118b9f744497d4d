/*
 * Logging contract with information and error traces. Each takes a source type and an optional
 * method name, and the error traces accept a message, an exception, or both.
 */
using System;

namespace Intel.DSA.CommonCore.Interfaces
{
    public interface ILogging
    {
        void TraceInformation(string message, Type source, string method = null);
        void TraceInformation(string message, string data, Type source, string method = null);
        void TraceError(Exception exception, Type source, string method = null);
        void TraceError(string message, Type source, string method = null);
        void TraceError(string message, Exception exception, Type source, string method = null);
    }
}
