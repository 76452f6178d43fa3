<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<!DOCTYPE html>
<html>
<head><title>Task Rollup: scope</title></head>
<body>
  <form runat="server">
    <h3>Site collection opened at the Marketing site, subsites only</h3>
    <ae:AETaskRollup ID="Marketing" runat="server" Title="Marketing" CacheDuration="0" Template="Title;Status;ListId;Site"
      SiteName="http://127.0.0.1:8080/marketing" />
    <h3>Issues lists, no access check, one item per list, at most 2 rows</h3>
    <ae:AETaskRollup ID="Scoped" runat="server" Title="Scoped" CacheDuration="0" Template="Title;Status;ListId" ListType="Issues"
      SubsitesOnly="false" Options="checkaccess=0|itemsperlist=1|rowlimit=2" />
  </form>
</body>
</html>
