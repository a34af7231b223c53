using System;
using System.Net;
using FT.GenericBL;

namespace WEBBL
{
    public static class DataFetcher
    {
        // Asks the trading back-end whether the session is live for the template.
        // blnOption: a flag of the full class that this page passes as false; nothing here reads it.
        public static NetNetSL.WebGenericResponse CheckSession(string strSessionId, string strTemplateId, bool blnOption)
        {
            using (WebClient objClient = new WebClient())
            {
                string strAnswer = objClient.DownloadString(GenericConfigManager.TRADING_BACKEND_URL + "CheckSession?SessionId=" + Uri.EscapeDataString(strSessionId) + "&TemplateId=" + Uri.EscapeDataString(strTemplateId));
                return new NetNetSL.WebGenericResponse { ResponseStatus = strAnswer == "true" };
            }
        }
    }
}
