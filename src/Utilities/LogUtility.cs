using System;
using System.Globalization;
using System.IO;

namespace Brimerel.TriPlusII.Utilities
{
    /// <summary>
    /// Writes timestamped lines to TriPlusIIInstrumentManager.log beside this assembly. The driver's
    /// events log from their own thread, so every write is serialised.
    /// </summary>
    public static class LogUtility
    {
        private static readonly object m_Lock = new object();
        private static readonly string m_LogFile = Path.Combine(AppContext.BaseDirectory, "TriPlusIIInstrumentManager.log");

        public static void LogMessage(string message)
        {
            lock (m_Lock)
            {
                try
                {
                    File.AppendAllText(m_LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
                }
                catch (IOException)
                {
                    // Logging never stops the instrument.
                }
            }
        }

        public static void LogError(Exception ex)
        {
            LogMessage("ERROR " + ex.ToString());
        }
    }
}
