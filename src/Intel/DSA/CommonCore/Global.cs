using Intel.DSA.CommonCore.Interfaces;

namespace Intel.DSA.CommonCore
{
    public static class Global
    {
        public static ILogging Logging { get; set; } = new TraceLogger();
        public static ILogging NetworkLogging { get; set; } = new TraceLogger();
        /// <summary>
        /// Set by the caller; null when it records no telemetry.
        /// </summary>
        public static ITelemetry Telemetry { get; set; }
    }
}
