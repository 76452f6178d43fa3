<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<!DOCTYPE html>
<html>
<head><title>Task Rollup example</title></head>
<body>
  <form runat="server">
    <ae:AETaskRollup ID="TaskRollup" runat="server" Title="All Tasks" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;PercentComplete;AssignedTo;ListId;Site"
      SortBy="DueDate" NbrItems="5" ExportEnabled="true" />
  </form>
</body>
</html>
