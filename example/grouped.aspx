<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: grouped" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <ae:AETaskRollup ID="Grouped" runat="server" Title="Tasks by status" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;AssignedTo;ListId" GroupBy="Status|State"
      SortBy="Status;Title" NbrItems="6" CollapseGroups="true" />
</asp:Content>
