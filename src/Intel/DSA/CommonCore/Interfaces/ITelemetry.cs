/*
 * Contract for recording an exception, flagged as fatal or not.
 */
using System;

namespace Intel.DSA.CommonCore.Interfaces
{
    public interface ITelemetry
    {
        void RecordException(Exception exception, Type source, bool isFatal, string method = null);
    }
}
