<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: search filter" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    <ae:AETaskRollup ID="Filtered" runat="server" Title="Find tasks" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;AssignedTo;ListId" SortBy="DueDate" NbrItems="0"
      SearchFilter="Title;@Status=Not Completed;Due after|DueDate>=;+@AssignedTo=Alice Smith/reset=Clear"
      HighlightFilter="Priority='(1) High'" Options="reloadbutton=Reload|highlight=background-color:#ffd" />
</asp:Content>
