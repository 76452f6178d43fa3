<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Kpi" Template="Title;Status" KPIMode="true" Options="kpifilters=Status='In Progress'¦Busy;Status&lt;&gt;'Completed'¦Open|defaultkpifilter=1" /></form>
