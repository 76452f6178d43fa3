<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e) { if (Request.QueryString["days"] != null) wp.InstallDate = DateTime.Now.AddDays(-int.Parse(Request.QueryString["days"]));
        wp.LicenseKey = Request.QueryString["key"] ?? ""; }
</script>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Licence" Template="Title" /></form>
