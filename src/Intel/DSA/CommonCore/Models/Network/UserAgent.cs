namespace Intel.DSA.CommonCore.Models.Network
{
    public class UserAgent
    {
        public string ProgramName { get; set; }
        public string ProgramVersion { get; set; }
        /// <summary>
        /// A user-agent comment, in parentheses.
        /// </summary>
        public string Comment { get; set; }
    }
}
