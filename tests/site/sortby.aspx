<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" Title="Sorted" CacheDuration="0" NbrItems="0"
  Template="Title;Priority" SortBy="Priority;Title/desc" /></form>
