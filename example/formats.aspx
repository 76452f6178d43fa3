<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: column formats and totals" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <ae:AETaskRollup ID="Formats" runat="server" Title="Formats" CacheDuration="0" NbrItems="0" SortBy="Title"
      ShowPercentBar="true" ShowPriorityIcons="true" ShowStatusIcons="true"
      Template="Title;Status;Priority;DueDate|Due in/days;StartDate2|Start/dyyyy-MM-dd;PercentComplete;AssignedTo;Author|Created by;*Reviewer/user;*Project/lookup:Projects;*Budget/cc2;*Billable/y;*Website;!Body"
      Footer="{n} tasks on {url}" Options="sum=Budget|addnewitem=New task|percentbarcolor=#48c" />
    <ae:AETaskRollup ID="Verbose" runat="server" Title="Due dates" CacheDuration="0" NbrItems="0" SortBy="DueDate"
      Template="Title;DueDate|Due/verbose;Modified2|Changed/dd MMM yyyy" />
</asp:Content>
