/*
 * Handles a voluntary account-block request page. On first load it reads ucc, GroupId, Product,
 * theme and Id from one of three places: the query string, an "enct" value decoded from Base64 or
 * TDES, or the posted form. It then picks stylesheets from the product and theme, and checks any
 * session id it received before going on. LoadAccountBlock records the request through a stored
 * procedure. It then fills in the KYC URL template, posts to a webhook, or shows the error block.
 * The fields filled by GetAccountBlockParameter are shared state that the later methods read, so
 * that step must run first.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using FT.GenericBL;
using FT.iNetNet;
using FT.TradingBL;
using System.Data.SqlClient;

public class AccountBlockRequest : FT.BasePageUI, System.Web.SessionState.IRequiresSessionState
{
    protected HtmlLink cssPerProduct;
    protected HtmlLink stylePerProduct;
    protected ScriptManager smPledgeRequest;
    protected HtmlGenericControl div_VBMessage;
    protected HtmlGenericControl div_error;
    protected HtmlForm frmAccountBlock;

    public string strMessage = string.Empty;
    public string strUserId = string.Empty;
    public string strGroupId = string.Empty;
    public string strProduct = string.Empty;
    /// <summary>
    /// Default used when no theme key arrives; "L" selects the light stylesheets.
    /// </summary>
    public string strTheme = "L";
    
    

    /// <summary>
    /// Becomes "true" only when the KYC URL template was filled in during this request.
    /// </summary>
    public string strPostparams = string.Empty;
    public string strKYCParam = string.Empty;
    /// <summary>
    /// Holds the parsed request parameters, whether they came from the query string, the form, or a
    /// decoded "enct" value.
    /// </summary>
    NameValueCollection nvQS = new NameValueCollection();
    FT.TradingBL.User objUser;

    /// <summary>
    /// Starts as the configured template; LoadAccountBlock replaces its {ucc}, {type}, {product}
    /// and {datetime} tokens.
    /// </summary>
    public string strVoluntaryBlockKycUrl = string.Empty;
    public string strVoluntaryBlockWebHookUrl = string.Empty;
    public string strSessionId = string.Empty;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Reset on every request so a value from an earlier load never carries over.
        strPostparams = string.Empty;
        // All work happens on the first load; postbacks do nothing here.
        if (!Page.IsPostBack)
        {
            // Must run before the checks below, because it fills strSessionId, strProduct,
            // strUserId and strGroupId.
            GetAccountBlockParameter();
            strVoluntaryBlockKycUrl = FT.GenericBL.ConfigManager.VoluntaryBlockKycUrl;
            strVoluntaryBlockWebHookUrl = FT.GenericBL.ConfigManager.VoluntaryBlockWebHookUrl;

            // When no Id parameter arrived, the session check is skipped and LoadAccountBlock runs
            // directly.
            if (!string.IsNullOrWhiteSpace(strSessionId))
            {
                // These three product codes are checked against CommonMethods.GetSessionId; every
                // other product goes through WEBBL.DataFetcher.CheckSession.
                if (strProduct.ToUpper() == "DIET" || strProduct.ToUpper() == "CNT" || strProduct.ToUpper() == "TWS")
                {
                    // Maps the product code to the numeric id that GetSessionId expects; for
                    // example, "cnt" upper-cased to "CNT" gives 26.
                    int ProductId = 0;
                    if (strProduct.ToUpper() == "DIET")
                    {
                        ProductId = 23;
                    }
                    else if (strProduct.ToUpper() == "CNT")
                    {
                        ProductId = 26;
                    }
                    else if (strProduct.ToUpper() == "TWS")
                    {
                        ProductId = 24;
                    }

                    string strProductId = FT.iNetNet.CommonMethods.GetSessionId(strUserId, strGroupId, ProductId);
                    // On a mismatch the script alert is written and the response ends, so
                    // LoadAccountBlock never runs.
                    if (strSessionId.Trim() == strProductId.Trim())
                    {
                        LoadAccountBlock();
                    }
                    else
                    {
                        Response.Write("<script language=javascript>alert('Invalid Session'); </script>");
                        Response.Write("<script language=javascript>window.close();</script>");
                        Response.End();
                    }
                }
                else
                {
                    // The User object is built only to supply the TemplateId that CheckSession
                    // needs.
                    objUser = new FT.TradingBL.User(strUserId, strGroupId, false, true);
                    NetNetSL.WebGenericResponse objWebGenericResponse = WEBBL.DataFetcher.CheckSession(strSessionId, objUser.UserInfo.TemplateId, false);

                    if (objWebGenericResponse.ResponseStatus == false)
                    {
                        Response.Write("<script language=javascript>alert('Invalid Session'); </script>");
                        Response.Write("<script language=javascript>window.close();</script>");
                        Response.End();
                    }
                    else
                    {
                        LoadAccountBlock();
                    }
                }
            }
            else
            {
                LoadAccountBlock();
            }
        }
    }

    private void GetAccountBlockParameter()
    {
        try
        {
            // A non-empty query string takes precedence; the form is read only when the query
            // string is empty.
            if (Request.QueryString.Count > 0)
            {
                string strType = Request.QueryString["type"];
                // Any type other than "1" or "2" leaves nvQS empty, so no fields are set and
                // LoadAccountBlock later does nothing.
                if (strType == "1" || strType == "2")
                {
                    // Without "enct", the plain query string values are used as they are.
                    if (Request.QueryString["enct"] != null)
                    {
                        string strenct = Request.QueryString["enct"];

                        if (strType == "1")
                        {
                            string strEncodedData = string.Empty;
                            byte[] dataBytes = null;

                            // Invalid Base64 is swallowed, leaving dataBytes null and
                            // strEncodedData empty; parsing an empty string yields no keys.
                            try
                            {
                                dataBytes = Convert.FromBase64String(strenct);
                            }
                            catch { }

                            if (dataBytes != null)
                            {
                                // For example, the Base64 of "ucc=A1&GroupId=G&Product=WAVE"
                                // decodes to that text and parses into three keys.
                                strEncodedData = System.Text.Encoding.ASCII.GetString(dataBytes);
                            }

                            ErrorLog.WriteLog("AccountBlockRequest.aspx", "3.AccountBlockParameter", strEncodedData);
                            nvQS = HttpUtility.ParseQueryString(strEncodedData);
                        }
                        else if (strType == "2")
                        {
                            // Decrypts "enct" with TDES using WAVE_API_KEY and parses the result;
                            // the log line below decrypts it a second time.
                            nvQS = HttpUtility.ParseQueryString(FT.TradingBL.CommonMethods.DecryptTDES(strenct, ConfigManager.WAVE_API_KEY));
                            ErrorLog.WriteLog("AccountBlockRequest.aspx", "2.AccountBlockParameter", FT.TradingBL.CommonMethods.DecryptTDES(strenct, ConfigManager.WAVE_API_KEY));
                        }
                    }
                    else
                    {
                        nvQS = Request.QueryString;
                        ErrorLog.WriteLog("AccountBlockRequest.aspx", "1.AccountBlockParameter", string.Join("|", nvQS));
                    }
                }
            }
            else if (Request.Form != null && Request.Form.Keys.Count > 0)
            {
                nvQS = Request.Form;
                ErrorLog.WriteLog("VoluntaryBlock.aspx", "AccountBlockParameter", string.Join("|", nvQS));
            }

            // An empty collection skips both the field assignments and the stylesheet selection.
            if (nvQS.AllKeys.Count() > 0)
            {
                // Each key is optional, and an absent key leaves the field at its default.
                if (nvQS["ucc"] != null)
                {
                    strUserId = nvQS["ucc"].Trim();
                }
                if (nvQS["GroupId"] != null)
                {
                    strGroupId = nvQS["GroupId"].Trim();
                }
                if (nvQS["Product"] != null)
                {
                    strProduct = nvQS["Product"].Trim();
                }
                if (nvQS["theme"] != null)
                {
                    strTheme = nvQS["theme"].Trim();
                }
                if (nvQS["Id"] != null)
                {
                    strSessionId = nvQS["Id"].Trim();
                }

                // For example, Product "wave2" with theme "d" gives wave2_styles_pledge_dark.css
                // here and styles_pledge_wave_2_0.css below. A theme other than L or D sets no
                // href at all.
                if (strProduct.ToUpper() == "WAVE")
                {
                    if (strTheme.ToUpper() == "L")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/style_light_wave_vars.css");
                    }
                    if (strTheme.ToUpper() == "D")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/style_dark_wave_vars.css");
                    }
                }
                else if (strProduct.ToUpper() == "WAVE2")
                {
                    if (strTheme.ToUpper() == "L")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/wave2_styles_pledge_light.css");
                    }
                    if (strTheme.ToUpper() == "D")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/wave2_styles_pledge_dark.css");
                    }
                }
                else
                {
                    if (strTheme.ToUpper() == "L")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/style_light_aero_vars.css");
                    }
                    if (strTheme.ToUpper() == "D")
                    {
                        stylePerProduct.Attributes.Add("href", "CSS/style_dark_aero_vars.css");
                    }
                }

                if (strProduct.ToUpper() == "WAVE2")
                {
                    cssPerProduct.Attributes.Add("href", "CSS/styles_pledge_wave_2_0.css");
                }
                else
                {
                    cssPerProduct.Attributes.Add("href", "CSS/styles_pledge.css");
                }
            }
        }

        catch (Exception ex)
        {
            // Any fields already read before the exception keep their values.
            ErrorLog.WriteLog("AccountBlockRequest.aspx", "AccountBlockParameter", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }


    private void LoadAccountBlock()
    {
        // All three values are required; otherwise the method returns without showing either
        // message block.
        if ((!string.IsNullOrEmpty(strUserId.Trim())) && (!string.IsNullOrEmpty(strProduct.Trim())) && (!string.IsNullOrEmpty(strGroupId.Trim())))
        {
            try
            {
                // Returns 1 when the stored procedure ran without throwing, and 0 otherwise.
                int intID = InsertRequestInDB();
                if (intID > 0)
                {
                    // Local time in yyyyMMddTHHmmss format, shared by the KYC URL and the webhook
                    // body.
                    string _Time = System.DateTime.Now.ToString("yyyyMMddTHHmmss");

                    // for KYC Url
                    if (!string.IsNullOrEmpty(strVoluntaryBlockKycUrl.Trim()))
                    {
                        // The KYC URL takes priority; the webhook is used only when the KYC
                        // setting is empty. Note that {type} is always "B".
                        strVoluntaryBlockKycUrl = strVoluntaryBlockKycUrl.Replace("{ucc}", strUserId);
                        strVoluntaryBlockKycUrl = strVoluntaryBlockKycUrl.Replace("{type}", "B");
                        strVoluntaryBlockKycUrl = strVoluntaryBlockKycUrl.Replace("{product}", strProduct);
                        strVoluntaryBlockKycUrl = strVoluntaryBlockKycUrl.Replace("{datetime}", _Time);
                        strPostparams = "true";

                        ErrorLog.WriteLog("AccountBlockRequest.aspx", "LoadAccountBlock", "VoluntaryBlockKyc URL - " + strVoluntaryBlockKycUrl);
                    }
                    // for WebHook Url
                    else if (!string.IsNullOrEmpty(strVoluntaryBlockWebHookUrl.Trim()))
                    {
                        // Posts a form-encoded body built from the same ucc, product and time
                        // values as the KYC URL.
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(strVoluntaryBlockWebHookUrl);
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                        string poststring = "ucc=" + strUserId + "&type=B&app=" + strProduct + "&reqDateTime=" + _Time;

                        ErrorLog.WriteLog("AccountBlockRequest.aspx", "LoadAccountBlock", "VoluntaryBlockWebHookUrl[POST] - " + strVoluntaryBlockWebHookUrl + ":" + poststring);

                        byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(poststring);
                        // ContentLength is set from the UTF-8 byte count rather than the string
                        // length, so the two match for any characters.
                        request.ContentLength = postBytes.Length;
                        request.AllowAutoRedirect = true;
                        Stream requestStream = request.GetRequestStream();
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                        // The response is closed unread; a failed request throws and lands in the
                        // catch below, which shows div_error.
                        request.GetResponse().Close();
                        div_VBMessage.Visible = true;
                    }
                    else
                    {
                        // Reached when neither the KYC URL nor the webhook URL is configured.
                        div_error.Visible = true;
                    }
                }
                else
                {
                    div_error.Visible = true;
                }
            }
            catch (Exception ex)
            {
                div_error.Visible = true;
                // Covers failures from both the database step and the webhook call.
                ErrorLog.WriteLog("AccountBlockRequest.aspx", "AccountBlockParameter", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
    }

    private int InsertRequestInDB()
    {
        int intResult = 0;
        try
        {
            using SqlConnection oWebAdmConn = new SqlConnection(GenericConfigManager.WEBADMIN_CONN_STRING);
            oWebAdmConn.Open();

            // Rewrites the shared strProduct field, so the KYC URL and webhook that run after this
            // method also receive "WAVE".
            if (strProduct.ToUpper() == "WAVE2")
            {
                strProduct = "WAVE";
            }

            string strQuery = "Exec stp_InsertVoluntaryBlockDetails @UserId, @GroupId, @Product";
            SqlCommand oCommand = new SqlCommand(strQuery, oWebAdmConn);
            oCommand.Parameters.AddWithValue("@UserId", strUserId.Trim());
            oCommand.Parameters.AddWithValue("@GroupId", strGroupId.Trim());
            // The product is stored upper-cased, so "wave" and "WAVE" give the same value.
            oCommand.Parameters.AddWithValue("@Product", strProduct.ToUpper().Trim());
            oCommand.ExecuteNonQuery();
            // Success means only that ExecuteNonQuery did not throw; the affected row count is not
            // checked.
            intResult = 1;
            oCommand.Dispose();
            // The using declaration also disposes the connection when the method's scope ends.
            if (oWebAdmConn.State != ConnectionState.Closed)
            {
                oWebAdmConn.Close();
                oWebAdmConn.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including opening the connection, makes LoadAccountBlock show
            // div_error.
            intResult = 0;
            ErrorLog.WriteLog("AccountBlockRequest.aspx", "AccountBlockParameter", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
        return intResult;
    }
}
