<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Formats" ShowPercentBar="true" ShowPriorityIcons="true" ShowStatusIcons="true" Footer="{n} on {url}"
  Template="Title;Status;Priority;DueDate|Due/days;PercentComplete;AssignedTo;*Cost/cc2;*Done/y;*Link;!Modified" Options="sum=Cost|printbutton=Print me|addnewitem=New" /></form>
