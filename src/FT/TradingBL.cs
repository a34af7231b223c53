using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FT.GenericBL;

namespace FT.TradingBL
{
    public static class CommonMethods
    {
        // TripleDES (two-key, ECB, PKCS7) under the MD5 hash of the key; base64 in, UTF-8 out.
        public static string DecryptTDES(string strCipherText, string strKey)
        {
            using (MD5 objMD5 = MD5.Create())
            using (TripleDES objTDES = TripleDES.Create())
            {
                objTDES.Key = objMD5.ComputeHash(Encoding.UTF8.GetBytes(strKey));
                objTDES.Mode = CipherMode.ECB;
                objTDES.Padding = PaddingMode.PKCS7;
                byte[] arrCipher = Convert.FromBase64String(strCipherText);
                return Encoding.UTF8.GetString(objTDES.CreateDecryptor().TransformFinalBlock(arrCipher, 0, arrCipher.Length));
            }
        }
    }

    public class UserInfo
    {
        public string TemplateId { get; set; }
    }

    public class User
    {
        public UserInfo UserInfo { get; private set; }

        // blnOption: a flag of the full class that this page passes as false; nothing here reads it.
        public User(string strUserId, string strGroupId, bool blnOption, bool blnLoadUserInfo)
        {
            if (blnLoadUserInfo)
            {
                using (WebClient objClient = new WebClient())
                {
                    UserInfo = new UserInfo { TemplateId = objClient.DownloadString(GenericConfigManager.TRADING_BACKEND_URL + "GetUserInfo?UserId=" + Uri.EscapeDataString(strUserId) + "&GroupId=" + Uri.EscapeDataString(strGroupId)) };
                }
            }
        }
    }
}
