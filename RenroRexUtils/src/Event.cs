using System;
using System.Configuration;

namespace RenroRex.Utils
{
    public class Event
    {
        /// <summary>
        /// Appends one dated line to the file named by the LogFile app setting.
        /// </summary>
        public static void LogEvent(string message)
        {
            File.Write(ConfigurationManager.AppSettings["LogFile"], DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
        }

        public static void LogException(Exception ex)
        {
            LogEvent(ex.GetType().FullName + ": " + ex.Message);
        }
    }
}
