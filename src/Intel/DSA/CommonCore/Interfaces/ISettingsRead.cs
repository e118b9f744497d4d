/*
 * Contract for the data directory and the chosen environment.
 */
using Intel.DSA.CommonCore.Enums;

namespace Intel.DSA.CommonCore.Interfaces
{
    public interface ISettingsRead
    {
        string GetDsaDataDirectory();
        SourceEnvironment GetSourceEnvironment();
    }
}
