namespace Belrabex.Utilities
{
    public class AgentInfo
    {
        /// <summary>
        /// The version of this assembly.
        /// </summary>
        public string Version
        {
            get { return typeof(AgentInfo).Assembly.GetName().Version.ToString(); }
        }
    }
}
