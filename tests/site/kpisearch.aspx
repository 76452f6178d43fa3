<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Kpi search" Template="Title;Status" KPIMode="true" SearchFilter="Title=o" Options="kpifilters=Status='In Progress'¦Busy" /></form>
