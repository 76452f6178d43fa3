<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<form runat="server"><ae:AETaskRollup ID="cached" runat="server" NbrItems="0" SortBy="Title"
  Title="Cached" Template="Title" CacheDuration="5" SearchFilter="Title" Options="reloadbutton=Reload|css=.x{color:red}|wpclass=mine|header=&lt;h2&gt;Head&lt;/h2&gt;" /></form>
