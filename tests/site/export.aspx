<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" Title="Report" CacheDuration="0" NbrItems="2"
  Template="Title;Status;Priority" SortBy="Title" ExportEnabled="true" Options="csvseparator=;/utf-8|exportallrows=1" /></form>
