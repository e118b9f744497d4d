/*
 * Clock abstraction that gives the current UTC time.
 */
using System;

namespace Intel.DSA.CommonCore.Interfaces
{
    public interface ITime
    {
        DateTime UtcNow { get; }
    }
}
