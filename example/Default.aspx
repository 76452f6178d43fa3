<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup example" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // The host's tool pane: for ?ToolPaneView=2 SharePoint shows the part's editor parts.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["ToolPaneView"] == "2")
            ToolPane.SetRenderMethodDelegate(delegate (HtmlTextWriter writer, Control container)
            {
                foreach (EditorPart part in TaskRollup.CreateEditorParts())
                    part.RenderControl(writer);
            });
    }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
  <p>
    <a href="grouped.aspx">Grouped</a> | <a href="filter.aspx">Search filter</a> |
    <a href="kpi.aspx">KPI tiles</a> | <a href="connection.aspx">Connection</a> |
    <a href="formats.aspx">Column formats and totals</a> | <a href="licence.aspx">Licence</a> |
    <a href="scope.aspx">Scope</a> |
    <a href="?ToolPaneView=2">Tool pane</a> | <a href="?wp=1&amp;listtype=107&amp;filter=open&amp;max=3&amp;template=Title;Status;DueDate&amp;footer=none">Tile</a> |
    <a href="?aetrace=1">Trace</a> | <a href="?AEdisabled=1">Disabled</a>
  </p>
    <ae:AETaskRollup ID="TaskRollup" runat="server" Title="All Tasks" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;PercentComplete;AssignedTo;ListId;Site"
      SortBy="DueDate" NbrItems="5" ExportEnabled="true"
      Options="header=&lt;h2&gt;All tasks&lt;/h2&gt;|printbutton=Print tasks|css=.AETR td {padding:2px 6px}" />
    <asp:PlaceHolder ID="ToolPane" runat="server" />
</asp:Content>
