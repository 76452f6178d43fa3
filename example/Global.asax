<%@ Application Language="C#" %>
<script runat="server">
    // The host's part: SharePoint signs every request in. Here that is the current user of the
    // stand-in's site collection (App_Data/site.xml).
    void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        string login = Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName;
        Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(login), new string[0]);
    }
</script>
