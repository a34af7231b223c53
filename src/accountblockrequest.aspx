<%@ Page Language="C#" AutoEventWireup="true" Inherits="AccountBlockRequest" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Account Block Request</title>
    <link id="cssPerProduct" runat="server" rel="stylesheet" />
    <link id="stylePerProduct" runat="server" rel="stylesheet" />
</head>
<body>
    <form id="frmAccountBlock" runat="server">
        <asp:ScriptManager ID="smPledgeRequest" runat="server" />
        <div id="div_VBMessage" runat="server" visible="false">Your request to block your account has been received.</div>
        <div id="div_error" runat="server" visible="false">Your request could not be processed. Please try again later.</div>
    </form>
    <% if (strPostparams == "true") { %><meta http-equiv="refresh" content="0;url=<%: strVoluntaryBlockKycUrl %>" /><% } %>
</body>
</html>
