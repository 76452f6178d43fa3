<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Tool pane" Template="Title" /></form>
<% foreach (EditorPart p in wp.CreateEditorParts()) p.RenderControl(new HtmlTextWriter(Response.Output)); %>
