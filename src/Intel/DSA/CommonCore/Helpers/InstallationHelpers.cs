/*
 * Maps a source environment to its data host: Prod gets the bare name, and any other environment
 * inserts its lower-case name into the first label.
 */
using Intel.DSA.CommonCore.Enums;

namespace Intel.DSA.CommonCore.Helpers
{
    public static class InstallationHelpers
    {
        public static string GetCloudHostname(SourceEnvironment env)
        {
            if (env == SourceEnvironment.Prod)
            {
                return "dsadata.intel.com";
            }

            return $"dsadata-{env.ToString().ToLowerInvariant()}.intel.com";
        }
    }
}
