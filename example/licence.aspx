<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: licence" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<script runat="server">
    // SharePoint keeps the part's personalized InstallDate; here it is set in code, as the page
    // compiler can't take a date attribute.
    protected void Page_Load(object sender, EventArgs e)
    {
        Expired.InstallDate = DateTime.Now.AddDays(-40);
    }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <h3>Installed 40 days ago, no licence key</h3>
    <ae:AETaskRollup ID="Expired" runat="server" Title="Expired" CacheDuration="0" Template="Title;Status" />
    <h3>A malformed licence key</h3>
    <ae:AETaskRollup ID="BadKey" runat="server" Title="Bad key" CacheDuration="0" Template="Title;Status" LicenseKey="AETR-9-x" />
</asp:Content>
