/*
 * Kinds of update that a PayloadUpdate can carry.
 */
namespace DSAServiceCore.Models
{
    public enum PayloadUpdateType
    {
        None,
        Full,
        Patch,
        Invalid,
        Error
    }
}
