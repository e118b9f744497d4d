namespace Intel.DSA.CommonCore.Helpers
{
    public static class Common
    {
        /// <summary>
        /// This library's assembly version (X.Y.Z.W).
        /// </summary>
        public static string DsaVersion => typeof(Common).Assembly.GetName().Version.ToString();
    }
}
