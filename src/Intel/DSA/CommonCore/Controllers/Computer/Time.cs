/*
 * ITime over the system clock; tests supply their own.
 */
using System;
using Intel.DSA.CommonCore.Interfaces;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    public class Time : ITime
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
