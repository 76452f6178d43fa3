<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Property" Template="Title;Priority" PropertyFilter="DueDate &lt; {today} AND AssignedTo LIKE '%{username}%'" HighlightFilter="Priority='(1) High'" Options="highlight=color:red" /></form>
