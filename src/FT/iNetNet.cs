using System;
using System.Net;
using FT.GenericBL;

namespace FT.iNetNet
{
    public static class CommonMethods
    {
        // The session id that the trading back-end holds for the user's login on the product; empty if none.
        public static string GetSessionId(string strUserId, string strGroupId, int intProductId)
        {
            using (WebClient objClient = new WebClient())
            {
                return objClient.DownloadString(GenericConfigManager.TRADING_BACKEND_URL + "GetSessionId?UserId=" + Uri.EscapeDataString(strUserId) + "&GroupId=" + Uri.EscapeDataString(strGroupId) + "&ProductId=" + intProductId);
            }
        }
    }
}
