namespace Brimerel.TriPlusII.Services
{
    #region AppEnvironment

    /// <summary>
    /// The facts of one instrument in the server. InstID is its number there.
    /// </summary>
    public class AppEnvironment
    {
        public int InstID { get; set; }
    }

    #endregion

    #region InstEnvironment

    /// <summary>
    /// The settings shared by every manager in the process. A host or a test may change them.
    /// </summary>
    public class InstEnvironment
    {
        private static readonly InstEnvironment m_Instance = new InstEnvironment();

        public static InstEnvironment Instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// Milliseconds between two status steps in GetStatus.
        /// </summary>
        public int WaitBeforeContinue { get; set; } = 1000;

        /// <summary>
        /// The data system's name, handed to the driver when it is created.
        /// </summary>
        public string CDSSystemName { get; set; } = "Xcalibur";
    }

    #endregion
}
