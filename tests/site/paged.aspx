<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" Title="Paged" CacheDuration="0" NbrItems="2"
  Template="Title;DueDate" SortBy="Title" /></form>
