/*
 * Outcomes of the path checks; only SafeFile and SafeDirectory pass.
 */
namespace Intel.DSA.CommonCore.Enums
{
    public enum PathSafetyEnum
    {
        SafeFile,
        SafeDirectory,
        EmptyPath,
        PathIsDirectory,
        PathIsFile,
        PathIsLink,
        DirectoryNotSafe
    }
}
