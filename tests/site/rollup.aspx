<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" Title="Rollup" CacheDuration="0" NbrItems="0"
  Template="Title;Status;AssignedTo;ListId;Site" SortBy="Title" /></form>
