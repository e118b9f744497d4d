/*
 * Logs errors through Global.Logging and swallows anything thrown, including a null logger, so a
 * failed log call never reaches the caller.
 */
using System;

namespace Intel.DSA.CommonCore.Helpers
{
    public static class CrossSolutionCommon
    {
        public static void SafeLogError(string message, Type source)
        {
            try
            {
                Global.Logging.TraceError(message, source);
            }
            catch
            {
            }
        }

        public static void SafeLogError(Exception exception, Type source)
        {
            try
            {
                Global.Logging.TraceError(exception, source);
            }
            catch
            {
            }
        }
    }
}
