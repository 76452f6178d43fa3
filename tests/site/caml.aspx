<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Caml" Template="Title;Status" PropertyFilter="@&lt;Eq&gt;&lt;FieldRef Name='Status'/&gt;&lt;Value Type='Choice'&gt;In Progress&lt;/Value&gt;&lt;/Eq&gt;@Priority='(1) High'" /></form>
