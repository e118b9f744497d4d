/*
 * Contract for path checks and for deletion gated on them.
 */
using Intel.DSA.CommonCore.Enums;

namespace Intel.DSA.CommonCore.Interfaces
{
    public interface IFileSystemSafety
    {
        PathSafetyEnum IsFileSafe(string path, bool checkDirectory = true);
        void SafeFileDelete(string path);
    }
}
