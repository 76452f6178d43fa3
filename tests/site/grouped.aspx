<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" Title="Grouped" CacheDuration="0" NbrItems="0"
  Template="Title;Status;*Phase" GroupBy="Phase|Stage" SortBy="Phase;Title" CollapseGroups="true" /></form>
