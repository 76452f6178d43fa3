// Stand-in for SharePoint's grid (Microsoft.SharePoint.WebControls.SPGridView): a GridView that,
// with AllowGrouping, puts one empty leading column in front of the fields and a group header
// row (<tr class="ms-gb">, with an expand/collapse anchor when AllowGroupCollapse) before the
// first row of each group. The header row rides on that data row, an SPGridViewRow whose
// HeaderText is set by the time OnRowCreated has run.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class SPGridView : GridView
    {
        string lastGroup;

        public bool AllowGrouping { get; set; }
        public bool AllowGroupCollapse { get; set; }
        public bool DisplayGroupFieldName { get; set; } = true;
        public string GroupField { get; set; }
        public string GroupDescriptionField { get; set; }
        public string GroupFieldDisplayName { get; set; }

        /// <summary>GridView.DataBind is sealed under Mono, so the leading column goes in here.</summary>
        protected override void OnDataBinding(EventArgs e)
        {
            lastGroup = null;
            if (AllowGrouping && (Columns.Count == 0 || !(Columns[0] is GroupColumn)))
                Columns.Insert(0, new GroupColumn());
            base.OnDataBinding(e);
        }

        protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
        {
            return new SPGridViewRow(this, rowIndex, dataSourceIndex, rowType, rowState);
        }

        protected override void OnRowCreated(GridViewRowEventArgs e)
        {
            SPGridViewRow row = e.Row as SPGridViewRow;
            if (AllowGrouping && row != null && row.RowType == DataControlRowType.DataRow && row.DataItem != null)
            {
                string value = Convert.ToString(DataBinder.GetPropertyValue(row.DataItem, GroupField));
                if (value != lastGroup)
                {
                    lastGroup = value;
                    row.HeaderText = HttpUtility.HtmlEncode(value);
                    if (DisplayGroupFieldName)
                        row.HeaderText = HttpUtility.HtmlEncode(string.IsNullOrEmpty(GroupFieldDisplayName) ? GroupField : GroupFieldDisplayName) + " : " + row.HeaderText;
                }
            }
            base.OnRowCreated(e);
        }

        class GroupColumn : TemplateField
        {
        }
    }

    public class SPGridViewRow : GridViewRow
    {
        readonly SPGridView grid;

        public SPGridViewRow(SPGridView grid, int rowIndex, int dataItemIndex, DataControlRowType rowType, DataControlRowState rowState)
            : base(rowIndex, dataItemIndex, rowType, rowState)
        {
            this.grid = grid;
        }

        /// <summary>Set on the first row of a group: the text of the group header row before it.</summary>
        public string HeaderText { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (HeaderText != null)
            {
                writer.Write("<tr class=\"ms-gb\" isexp=\"true\"><td colspan=\"" + Cells.Count + "\">");
                if (grid.AllowGroupCollapse)
                    writer.Write("<a href=\"javascript:\" title=\"expand/collapse\" onclick=\"var r=this.parentNode.parentNode.nextSibling;"
                        + "while(r&&r.className!='ms-gb'){if(r.nodeType==1&&r.className!='AETRpager')r.style.display=r.style.display=='none'?'':'none';r=r.nextSibling;}return false;\">&#9660;</a> ");
                writer.Write(HeaderText + "</td></tr>");
            }
            base.Render(writer);
        }
    }
}
