/*
 * Reads application settings and appends error lines to a text log. Both config classes expose
 * AppSettings keys as static properties that read afresh on each access, so a missing key yields
 * null. ErrorLog serialises writes through one static lock, creating App_Data when absent and
 * adding one timestamped line per call.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace FT.GenericBL
{
    public static class ConfigManager
    {
        public static string VoluntaryBlockKycUrl { get { return ConfigurationManager.AppSettings["VoluntaryBlockKycUrl"]; } }
        public static string VoluntaryBlockWebHookUrl { get { return ConfigurationManager.AppSettings["VoluntaryBlockWebHookUrl"]; } }
        public static string WAVE_API_KEY { get { return ConfigurationManager.AppSettings["WAVE_API_KEY"]; } }
    }

    public static class GenericConfigManager
    {
        /// <summary>
        /// A missing key converts to false; any text other than true or false, in any letter case,
        /// throws FormatException.
        /// </summary>
        public static bool EXCEPTION_STACKTRACE_STATUS { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["EXCEPTION_STACKTRACE_STATUS"]); } }
        public static string WEBADMIN_CONN_STRING { get { return ConfigurationManager.AppSettings["WEBADMIN_CONN_STRING"]; } }
        public static string TRADING_BACKEND_URL { get { return ConfigurationManager.AppSettings["TRADING_BACKEND_URL"]; } }
    }

    public static class ErrorLog
    {
        private static readonly object objLock = new object();

        // Appends a dated line to App_Data/ErrorLog.txt under the site's root.
        public static void WriteLog(string strPage, string strMethod, string strMessage)
        {
            string strFolder = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
            lock (objLock)
            {
                Directory.CreateDirectory(strFolder);
                File.AppendAllText(Path.Combine(strFolder, "ErrorLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strPage + " " + strMethod + " " + strMessage + Environment.NewLine);
            }
        }

        public static void WriteLog(string strPage, string strMethod, bool blnStackTrace, Exception ex)
        {
            // Logs ex.ToString(), which includes the stack trace, when blnStackTrace is set, else
            // only ex.Message.
            WriteLog(strPage, strMethod, blnStackTrace ? ex.ToString() : ex.Message);
        }
    }
}
