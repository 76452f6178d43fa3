<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: scope" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<script runat="server">
    // The site collection on this server, whatever its port; set before the manager takes the
    // part's settings, so it is the page's and not personalization.
    protected void Page_Init(object sender, EventArgs e)
    {
        Marketing.SiteName = "http://" + Request.Url.Authority + "/marketing";
    }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <h3>Site collection opened at the Marketing site, subsites only</h3>
    <ae:AETaskRollup ID="Marketing" runat="server" Title="Marketing" CacheDuration="0" Template="Title;Status;ListId;Site" />
    <h3>Issues lists, no access check, one item per list, at most 2 rows</h3>
    <ae:AETaskRollup ID="Scoped" runat="server" Title="Scoped" CacheDuration="0" Template="Title;Status;ListId" ListType="Issues"
      SubsitesOnly="false" Options="checkaccess=0|itemsperlist=1|rowlimit=2" />
</asp:Content>
