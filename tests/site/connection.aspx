<%@ Page Language="C#" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    class Provider : IWebPartField
    {
        public string Value;
        public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }
        public void GetFieldValue(FieldCallback callback) { callback(Value); }
    }
    protected void Page_Load(object sender, EventArgs e) { wp.SetConnectionInterface(new Provider { Value = Request.QueryString["v"] }); }
</script>
<form runat="server"><ae:AETaskRollup ID="wp" runat="server" CacheDuration="0" NbrItems="0" SortBy="Title"
  Title="Connected" Template="Title;DueDate" PropertyFilter="AssignedTo LIKE '%{filter}%'" /></form>
