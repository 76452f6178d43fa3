<%@ Page Language="C#" MasterPageFile="~/Site.master" Title="Task Rollup: connection" %>
<%@ Register TagPrefix="ae" Namespace="AETaskRollupWebpart" Assembly="AETaskRollup" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // The host's part: a provider of a field value, connected to the part's "Field" consumer
    // point as SharePoint's web part connections would.
    class TextBoxFieldProvider : IWebPartField
    {
        readonly TextBox box;
        public TextBoxFieldProvider(TextBox box) { this.box = box; }
        public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }
        public void GetFieldValue(FieldCallback callback) { callback(box.Text); }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Connected.SetConnectionInterface(new TextBoxFieldProvider(Value));
    }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server">
    Assigned to: <asp:TextBox ID="Value" runat="server" /> <asp:Button runat="server" Text="Send" />
    <ae:AETaskRollup ID="Connected" runat="server" Title="Connected" CacheDuration="0" NbrItems="0"
      Template="Title;Status;DueDate;AssignedTo" SortBy="Title" PropertyFilter="AssignedTo LIKE '%{filter}%'" />
</asp:Content>
