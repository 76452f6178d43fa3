using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace AETaskRollupWebpart
{
    /// <summary>
    /// Grid whose group header rows show the grouping value as HTML-encoded text, optionally
    /// prefixed with the field name, instead of raw lookup or link markup.
    /// </summary>
    public class MyListSPGridView : SPGridView
    {
        protected override void OnRowCreated(GridViewRowEventArgs args)
        {
            base.OnRowCreated(args);
            if (args.Row.RowType == DataControlRowType.DataRow)
            {
                if (!this.AllowGrouping)
                {
                    return;
                }
                object fieldValue = DataBinder.GetPropertyValue(args.Row.DataItem, this.GroupField);
                string groupFieldValue = string.Empty;
                if (fieldValue == null)
                {
                    // Rows with no value in the group field keep their default header.
                    return;
                }
                SPGridViewRow r = args.Row as SPGridViewRow;
                if (r == null)
                {
                    return;
                }
                // Only rows that already carry header text are group headers; other data rows are
                // left untouched.
                if (r.HeaderText != null)
                {
                    int pos;
                    groupFieldValue = fieldValue.ToString();
                    // For lookup fields, the value is in the format of ID;#Value
                    pos = groupFieldValue.IndexOf(";#");
                    // pos > 0 rather than >= 0, so a value that starts with ";#" keeps its text;
                    // "12;#Done" becomes "Done".
                    if (pos > 0)
                        groupFieldValue = groupFieldValue.Substring(pos + 2);
                    // It could happen that value is a link since grouping on an URL field.
                    // We need to strip out the link to get the value.
                    if (groupFieldValue.StartsWith("<a"))
                    {
                        pos = groupFieldValue.IndexOf(">");
                        if (pos > 0)
                            groupFieldValue = groupFieldValue.Substring(pos + 1);
                        groupFieldValue = groupFieldValue.Replace("</a>", "");
                    }
                    if (this.DisplayGroupFieldName)
                    {
                        // Users can either use the display name or the internal name to display
                        if (!string.IsNullOrEmpty(this.GroupFieldDisplayName))
                            r.HeaderText = SPHttpUtility.HtmlEncode(this.GroupFieldDisplayName);
                        else
                            r.HeaderText = SPHttpUtility.HtmlEncode(this.GroupField);

                        // Both parts are encoded separately, so " : " stays literal; a display
                        // name "Status" and value "Done" give "Status : Done".
                        r.HeaderText = r.HeaderText + " : " + SPHttpUtility.HtmlEncode(groupFieldValue);
                    }
                    else
                        r.HeaderText = SPHttpUtility.HtmlEncode(groupFieldValue);
                }
            }
        }
    }
}
