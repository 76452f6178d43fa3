<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: KPI tiles" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <ae:AETaskRollup ID="Kpi" runat="server" Title="Status tiles" CacheDuration="0" KPIMode="true"
      Template="Title;Status;DueDate;AssignedTo" Options="subheader=All task lists" />
    <ae:AETaskRollup ID="KpiFilters" runat="server" Title="Clickable tiles" CacheDuration="0" KPIMode="true"
      Template="Title;Status;DueDate;AssignedTo" SortBy="Title"
      Options="kpifilters=Status&lt;&gt;'Completed'¦Open;Status='Completed'¦Done;DueDate&lt;{today}¦Overdue;AssignedTo LIKE '*{username}*'¦Mine|defaultkpifilter=0|kpicolors=#c60,#4a4,#c00,#48c" />
</asp:Content>
