<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<!DOCTYPE html>
<html>
<head><title>Task Rollup: grouped</title></head>
<body>
  <form runat="server">
    <ae:AETaskRollup ID="Grouped" runat="server" Title="Tasks by status" CacheDuration="0"
      Template="Title;Status;Priority;DueDate;AssignedTo;ListId" GroupBy="Status|State"
      SortBy="Status;Title" NbrItems="6" CollapseGroups="true" />
  </form>
</body>
</html>
