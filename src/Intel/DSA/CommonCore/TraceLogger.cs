/*
 * Implements ILogging over System.Diagnostics.Trace, prefixing each line with the source type's
 * full name and the method as "Type.Method: ". When the method is omitted, the prefix ends in a
 * bare dot, as in "Ns.MyType.: text". A message and its data or exception are joined by one space.
 */
using System;
using System.Diagnostics;
using Intel.DSA.CommonCore.Interfaces;

namespace Intel.DSA.CommonCore
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace, naming the source type and method.
    /// </summary>
    public class TraceLogger : ILogging
    {
        public void TraceInformation(string message, Type source, string method = null)
        {
            Trace.TraceInformation($"{source}.{method}: {message}");
        }

        public void TraceInformation(string message, string data, Type source, string method = null)
        {
            Trace.TraceInformation($"{source}.{method}: {message} {data}");
        }

        public void TraceError(Exception exception, Type source, string method = null)
        {
            // The exception is written through its ToString, so its type, message and stack trace
            // all appear.
            Trace.TraceError($"{source}.{method}: {exception}");
        }

        public void TraceError(string message, Type source, string method = null)
        {
            Trace.TraceError($"{source}.{method}: {message}");
        }

        public void TraceError(string message, Exception exception, Type source, string method = null)
        {
            Trace.TraceError($"{source}.{method}: {message} {exception}");
        }
    }
}
