<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="Microsoft.SharePoint" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e) { wp.LicenseKey = Request.QueryString["key"] ?? ""; }
</script>
<form runat="server"><wp:WebPartManager runat="server" /><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Licence" Template="Title" /></form>
<% foreach (EditorPart p in wp.CreateEditorParts()) p.RenderControl(new HtmlTextWriter(Response.Output)); %>
