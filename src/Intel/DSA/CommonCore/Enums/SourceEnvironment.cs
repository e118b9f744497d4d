/*
 * Which data host is used; Prod is the fallback.
 */
namespace Intel.DSA.CommonCore.Enums
{
    public enum SourceEnvironment
    {
        Prod,
        Dev
    }
}
