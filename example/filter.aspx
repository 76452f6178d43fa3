<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<!DOCTYPE html>
<html>
<head><title>Task Rollup: search filter</title></head>
<body>
  <form runat="server">
    <ae:AETaskRollup ID="Filtered" runat="server" Title="Find tasks" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;AssignedTo;ListId" SortBy="DueDate" NbrItems="0"
      SearchFilter="Title;@Status=Not Completed;Due after|DueDate>=;+@AssignedTo=Alice Smith/reset=Clear"
      HighlightFilter="Priority='(1) High'" Options="reloadbutton=Reload|highlight=background-color:#ffd" />
  </form>
</body>
</html>
