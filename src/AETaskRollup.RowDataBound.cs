/*
 * Rewrites each GridView row as it is bound, turning raw field text into display markup chosen by
 * the configured column names and format strings. Header rows get padding and right alignment.
 * Data rows walk the columns array and turn cells into links, icons, percent bars, colored or
 * relative due dates, friendly names and formatted dates. Footer rows show column sums. A cell's
 * index is the column index plus one when grouping is enabled. The Status value seen earlier in a
 * row decides whether DueDate turns red, so Status must precede DueDate in columns for that check
 * to apply.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Web;
using System.Resources;
using Microsoft.SharePoint.Administration;

namespace AETaskRollupWebpart
{
    public partial class AETaskRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Runs once per bound row. The header branch returns early, data rows fall through to the
        /// footer test (which they fail), and footer rows skip the first two branches.
        /// </summary>
        protected void gv_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            int j;
            if (e.Row.RowType == DataControlRowType.Header)
            {
                if(trace)
                  DebugLog+=  "<li><b>RowDataBound</b>";
                
                for (int i = 0; i < columns.Length; i++)
                {
                    // With grouping on, the grid carries one extra leading cell, so column i lives
                    // in cell i+1; for example, column 0 is read from cell 1.
                    j = i;
                    if (Grid.AllowGrouping)
                        j = i + 1;
                    if (trace)
                        DebugLog += "<li>Column "+i+"="+columns[i];
                    // No wrap on text, and right align table headers
                    e.Row.Cells[j].Style.Add("padding-right", "4px");
                    // Right-aligns the headers of columns whose data cells are also right-aligned
                    // below: a numeric PercentComplete (no bar), a DueDate in "/days" format, and
                    // summed columns.
                    if (columns[i] == "PercentComplete" && !showPercentBar || (columns[i] == "DueDate" && formats[i].StartsWith("/days")) || ColSumNames.Contains(columns[i]))
                    {
                        e.Row.Cells[j].HorizontalAlign = HorizontalAlign.Right;
                        e.Row.Cells[j].Style.Add("text-align", "right");
                        e.Row.Cells[j].Style.Add("white-space", "nowrap");
                    }
                }
                return;
            }

            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // Holds the row's Status text so the later DueDate column can skip red coloring
                // for finished items; the status-icon branch may replace it with the matched icon
                // file name.
                String status = "";
                int k;
                if (trace)
                   DebugLog += "<hr>";
                for (int i = 0; i < columns.Length; i++)
                {
                    try                     // cant break out of case easily, so try/catch here so rest of page renders
                    {
                        // Same grouping offset as in the header loop; formats[i] and columns[i]
                        // stay on the unshifted index.
                        k = i;
                        if (Grid.AllowGrouping)
                            k = i + 1;
                        string s = e.Row.Cells[k].Text;
                        // A DocIcon cell arrives empty because its icon is computed from other
                        // cells; renaming its blank to "empty" lets it pass the non-empty test
                        // below.
                        if (columns[i] == "DocIcon" && s == "&nbsp;")
                            s = "empty";

                        // Blank cells are left as bound; the non-breaking-space entity is what
                        // GridView emits for an empty value.
                        if (!string.IsNullOrEmpty(s) && s != "&nbsp;")
                        {
                            // decode the links that the rollup built for these columns (their texts are encoded in them)
                            if (s.Contains("&lt;") && (columns[i] == "Title" || columns[i] == "ListId" || columns[i] == "Site" || columns[i] == "AddNewItem"))
                            {
                                // Reverses the encoding GridView applied so the prebuilt links
                                // render as markup, e.g. "&lt;a href=x&gt;T&lt;/a&gt;" becomes "<a
                                // href=x>T</a>". Because &amp; is decoded after &lt;, an encoded
                                // "&amp;lt;" ends as "&lt;" rather than "<".
                                s = s.Replace("&lt;", "<");
                                s = s.Replace("&gt;", ">");
                                s = s.Replace("&amp;", "&");
                                s = s.Replace("&quot;", "\"");
                                s = s.Replace("&#39;", "'");
                                e.Row.Cells[k].Text = s;
                            }
                            if (ColSumNames.Contains(columns[i]))
                            {
                                e.Row.Cells[k].HorizontalAlign = HorizontalAlign.Right;
                            }

                            // Captures the raw Status text; the status-icon branch further down
                            // may refine it.
                            if (columns[i] == "Status")
                                status = s;

                            // highlight rows
                            if (columns[i] == "RowID")
                            {
                                // A non-numeric RowID throws here and is logged by the catch,
                                // leaving the rest of the row to render.
                                int rownum = int.Parse(s);
                                if (rowIDs.Contains(rownum))
                                {
                                    if (trace)
                                        DebugLog+="<br>highlighting row " + rownum;
                                    // The style name and value are applied inline to the whole
                                    // table row, not just this cell.
                                    e.Row.Style.Add(highlightStyle, highlightValue);
                                }
                            }
                            // display % as graph or %
                            else if (columns[i] == "PercentComplete")
                            {
                                if (showPercentBar)
                                {
                                    // Only text ending in "%" is turned into a bar; other text is
                                    // left as bound. For example, "45 %" becomes "45" after the
                                    // sign is cut and trimmed, then 45.
                                    if (s.EndsWith("%"))
                                    {
                                        if (trace)
                                            DebugLog+="<li>%Bar:" + s;
                                        // it can happen that percent is a blank instead of 0%
                                        s = s.Substring(0, s.Length - 1);
                                        s = s.Trim();
                                        // A value of just "%" would otherwise reach
                                        // Convert.ToInt32 as an empty string and throw.
                                        if (s == "")
                                            s = "0";
                                        int i2 = Convert.ToInt32(s, CultureInfo.InvariantCulture);
                                        if (trace)
                                            DebugLog += "|" + s + "=" + i2;

                                        // Picks a color band from the value: 0 to 33 is red, 34 to
                                        // 66 is #fc2, and 67 and up is green with white label
                                        // text. For example, 50 gives a #fc2 bar with dark text. A
                                        // configured percentBarColor replaces the bar color but
                                        // not the label color.
                                        string col = "#ff0000";
                                        string fcol = "#444";
                                        if (i2 > 33)
                                            col = "#fc2";
                                        if (i2 > 66)
                                        {
                                            col = "#00c000";
                                            fcol = "#fff";
                                        }
                                        if (!string.IsNullOrEmpty(percentBarColor))
                                            col = percentBarColor;

                                        // Draws a 125px grey track holding an inner div whose
                                        // width is the percentage, with the label overlaid by
                                        // absolute positioning at 52px from the left.
                                        s = "<div style='position:relative;height:18px;width:125px;background-color:#e7e7e7'>";
                                        s += "<div style='background-color:" + col + ";width:" + i2 + "%;height:100%'>&nbsp;</div>";
                                        s += "<div align=center style='color:" + fcol + ";position:absolute;top:0px;left:52px;text-align:center'>" + i2 + "%";
                                        s += "</div></div>";
                                        e.Row.Cells[k].Text = s;
                                    }
                                }
                                else
                                    e.Row.Cells[k].HorizontalAlign = HorizontalAlign.Right;
                            }
                            // achieve priority icons
                            else if (columns[i] == "Priority" && showPriorityIcons && !exportClicked)
                            {
                                // The priority text's "(1)", "(3)" or "(4)" chooses high, low or
                                // the fourth icon; any other text keeps the normal icon. The
                                // branch is skipped on export so exported data keeps the text.
                                string sPriorityIcon = "normal.gif";
                                if (s.Contains("(1)"))
                                    sPriorityIcon = "high.gif";
                                else if (s.Contains("(3)"))
                                    sPriorityIcon = "low.gif";
                                else if (s.Contains("(4)"))
                                    sPriorityIcon = "4.gif";

                                // Icon URL source: version 15 and later use the /_layouts/15
                                // images folder, older versions use /_layouts/images when
                                // useFeatureIcons is set, and otherwise an embedded web resource
                                // of this assembly.
                                if (SPVersion >= 15)
                                    sPriorityIcon = "/_layouts/15/images/AETaskRollupWebpart/priority_" + sPriorityIcon;
                                else if (useFeatureIcons)
                                    sPriorityIcon = "/_layouts/images/AETaskRollupWebpart/priority_" + sPriorityIcon;
                                else
                                    sPriorityIcon = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "AETaskRollupWebpart.priority_" + sPriorityIcon);

                                // The original priority text becomes the image's tooltip, so the
                                // value is still readable on hover.
                                e.Row.Cells[k].Text = "<img src='" + sPriorityIcon + "' border=0 title='" + s + "'>";
                            }
                            // substitute status images
                            else if ((columns[i] == "Status" || columns[i] == "TaskStatus") && showStatusIcons && !exportClicked)
                            {
                            	
                                if (trace)
                                    DebugLog += "<li>Status=" + s;
                                // Decodes the cell text so the comparison below works on plain
                                // text, not entities.
                                s=System.Web.HttpUtility.HtmlDecode(s);
                                string st1 = s;
                                string st2 = s;
                                string stImage = "none.gif";
                                // check to see if we are encoding English version, but displaying in native language!
                                int j2 = s.IndexOf("|");
                                if (j2 > 0)
                                {
                                    st2 = s.Substring(j2 + 1);
                                    st1 = s.Substring(0, j2);
                                }
                                status = st1;

                                // Compares st1 with the first eight entries of stati, or of
                                // defaultstati when MuiEnabled is set, so both arrays need at
                                // least eight entries. On a match, status becomes the icon file
                                // name; with no match the image stays none.gif and status stays
                                // st1.
                                for (int j1 = 0; j1 < 8; j1++)
                                {
                                    String s1 = stati[j1];
                                    if (MuiEnabled)
                                        s1 = defaultstati[j1];
                                    if (trace)
                                        DebugLog += "|" + s1;
                                    if (st1 == s1)
                                    {
                                        stImage = statusIcons[j1];
                                        status = stImage;
                                        break;
                                    }
                                }
                                // An empty status leaves the cell text unchanged instead of
                                // showing an image.
                                if (st1 != "")
                                {
                                    if (SPVersion >= 15)
                                        stImage = "/_layouts/15/images/AETaskRollupWebpart/" + stImage;
                                    else if (useFeatureIcons)
                                        stImage = "/_layouts/images/AETaskRollupWebpart/" + stImage;
                                    else
                                        stImage = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "AETaskRollupWebpart." + stImage);
                                    // The tooltip is HTML-encoded because it came from decoded
                                    // cell text and sits inside a quoted attribute.
                                    e.Row.Cells[k].Text = "<img src='" + stImage + "' border=0 title='" + HttpUtility.HtmlEncode(st2) + "'>";
                                }
                            }
                            // display DueDate if in the past in red
                            else if (columns[i] == "DueDate" && s != "&nbsp;" && s != " ")
                            {
                                if (trace)
                                    DebugLog += "<li>DueDate:" + s;
                                // Parses with the current culture; unparsable text throws and is
                                // logged by the catch.
                                DateTime dueDate = DateTime.Parse(s);
                                bool isRed = dueDate < siteNow; // display dates in the past in red
                                if(trace)
                                    DebugLog += "|" + isRed + "|" + status;
                                // A past date turns red unless the row is finished, whether status
                                // was matched to the completed icon or kept as the plain text
                                // "Completed".
                                if (isRed && status!="completed.gif" && status != "Completed")
                                    e.Row.Cells[k].Style.Add("color", "red");
                                if (formats[i] == "/verbose")
                                {
                                    string verbose = "";
                                    // ts is positive for past dates; TimeSpan.Days truncates
                                    // toward zero, so 30 hours ago gives 1 and "Yesterday".
                                    TimeSpan ts = siteNow - dueDate;
                                    if (dueDate == siteNow)
                                    {
                                        verbose = "Today";
                                    }
                                    else if (isRed)
                                    {
                                        if (ts.Days == 1)
                                            verbose = "Yesterday";
                                        else
                                            verbose = SPUtility.TimeDeltaAsString(dueDate, siteNow);
                                    }
                                    else if (ts.Days == -1)
                                        verbose = "Tomorrow";
                                    else
                                    {
                                        // The earlier date is passed first so the delta reads like
                                        // a past interval; any " ago" is removed and "in "
                                        // prefixed.
                                        verbose = SPUtility.TimeDeltaAsString(siteNow, dueDate);
                                        verbose = "in " + verbose.Replace(" ago", "");
                                    }

                                    e.Row.Cells[k].Text = verbose;
                                }
                                else if (formats[i].StartsWith("/days"))
                                {
                                    // Days remaining, truncated toward zero: due in 2.5 days shows
                                    // "2", and due 2.5 days ago shows "-2".
                                    TimeSpan ts = dueDate - siteNow;
                                    String dayDiff = ts.Days.ToString() + " ";
                                    if (formats[i].Contains("~"))
                                    {
                                        // Text after "~" is a unit word appended to the number and
                                        // pluralized unless the count is 1 or -1. For example,
                                        // "/days~day" with 3 days gives "3 days", and "/days~Tag"
                                        // gives "3 Tage"; 0 is also pluralized.
                                        int p = formats[i].IndexOf("~");
                                        string s2 = formats[i].Substring(p + 1);
                                        dayDiff = dayDiff + s2;
                                        if (ts.Days != 1 && ts.Days != -1)
                                            if (s2 == "Tag")
                                                dayDiff = dayDiff + "e";
                                            else
                                                dayDiff = dayDiff + "s";
                                    }
                                    e.Row.Cells[k].Text = dayDiff;
                                    // Matches the right-aligned header chosen for "/days" columns
                                    // in the header branch.
                                    e.Row.Cells[k].Style.Add("text-align", "right");
                                    e.Row.Cells[k].ToolTip = "days remaining until due";
                                }
                            }
                            else if (columns[i] == "Site" && groupBy == "Site")
                            {
                                // The link target is read from the cell just after the configured
                                // columns, or one cell earlier when a highlight filter is set.
                                int lastc = columns.Length;
                                if (!string.IsNullOrEmpty(_HighlightFilter))
                                    lastc--;
                                e.Row.Cells[k].Text = "<a href='" + e.Row.Cells[lastc].Text + "' title='go to the Site..'>" + e.Row.Cells[k].Text + "</a>";
                            }
                            else if (columns[i] == "ListId" && isTile)
                            {
                                // In tile mode the list link's text is replaced by an icon: the
                                // opening tag is cut at its first ">", given target=_parent, and
                                // closed around the icon.
                                string s1 = "<i style='font-size:17px;color' class='ms-Icon ms-Icon--CheckList'></i>";
                                int tagEnd = s.IndexOf(">");
                                s = s.Substring(0, tagEnd) + " target=_parent>" + s1 + "</a>";
                                e.Row.Cells[k].Text = s;
                            }
                            else if (columns[i] == "FileRef")
                            {
                                // A value in "id;#path" form keeps only the path after ";#", which
                                // is then linked relative to the host root with a leading "/".
                                int i2 = s.IndexOf(";#");
                                if (i2 > 0)
                                    s = s.Substring(i2 + 2);
                                if (trace)
                                    DebugLog += "<br>URL=" + s;
                                e.Row.Cells[k].Text = "<a href='/" + s + "' target=_blank>" + s + "</a>";
                            }
                            else if (columns[i] == "DocIcon")
                            {
                                string u = "";
                                bool isDocSet = false;
                                // Looks up the same row's FileRef and ContentTypeId cells, using
                                // the grouping offset, to pick the icon. The FileRef text goes to
                                // SPUtility.MapToIcon, and a ContentTypeId starting with the fixed
                                // prefix selects the document-set icon instead.
                                for (int j3 = 0; j3 < columns.Length; j3++)
                                {
                                    if (columns[j3] == "FileRef")
                                        if (Grid.AllowGrouping)
                                            u = e.Row.Cells[j3 + 1].Text;
                                        else
                                            u = e.Row.Cells[j3].Text;
                                   else if (columns[j3] == "ContentTypeId") 
                                   {
                                        string c = "";
                                        if (Grid.AllowGrouping)
                                            c = e.Row.Cells[j3 + 1].Text;
                                        else
                                            c = e.Row.Cells[j3].Text;
                                        if (trace)
                                            DebugLog += "<li>ContentType=" + c;
                                        isDocSet = c.StartsWith("0x0120D52000");
                                    }
                                }
                                if (isDocSet)
                                    e.Row.Cells[k].Text = "<img alt='' border=0 src='" + imagePath + "icdocset.gif' />";
                                else
                                    e.Row.Cells[k].Text = "<img src='" + imagePath + SPUtility.MapToIcon(SPContext.Current.Web, u, string.Empty, IconSize.Size16) + "' border=0 />";
                            }
                            else if(formats[i].StartsWith("/lookup:"))
                            {
                                // Splits "id;#text|webId|list": the id sits before ";#", the link
                                // text runs up to the first "|", the web GUID sits between the
                                // pipes, and the list name follows the second. For example,
                                // "7;#Alpha|<guid>|Issues" gives id 7, text Alpha and list Issues.
                                int j3 = s.IndexOf(";#");
                                if (j3 > 0)
                                {
                                    // 268;#5ece264a-3c43-4ed6-8338-ac149f47a8c9|0e907354-e11e-9149-ddddd|"Support Requests" 
                                    string id = s.Substring(0, j3);
                                    s = s.Substring(j3 + 2);
                                    j3 = s.IndexOf("|");
                                    string s3 = s.Substring(j3 + 1);
                                    s = s.Substring(0, j3);
                                    j3 = s3.IndexOf("|");
                                    string list = s3.Substring(j3+1);
                                    s3 = s3.Substring(0, j3);
                                    SPWeb web = null;
                                    bool rootWeb = false;
                                    // A list name starting with "/" is looked up in the root web,
                                    // which comes from SPContext and is not disposed here; a web
                                    // opened by GUID is disposed in the finally block, even if the
                                    // list lookup throws.
                                    if (list.StartsWith("/"))
                                    {
                                        web = SPContext.Current.Site.RootWeb;
                                        list = list.Substring(1);
                                        rootWeb = true;
                                    }
                                    else
                                        web = SPContext.Current.Site.OpenWeb(new Guid(s3));
                                    string dform;
                                    try
                                    {
                                        dform = web.Url + "/" + web.Lists[list].Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                                    }
                                    finally
                                    {
                                        if(!rootWeb)
                                            web.Dispose();
                                    }
                                    // The link opens the list's display form for the item in a
                                    // modal dialog, with the item id passed as the ID query
                                    // parameter.
                                    string linkAttributes = @"onclick=""javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dform + "?ID=" + id + "', title:'Lookup'})}tdql1();\" href='#'>";
                                    e.Row.Cells[k].Text = "<a " + linkAttributes + s + "</a>";
                                }
                                else
                                    e.Row.Cells[k].Text = "";
                            }
                            // Display people as friendly names, not sharepoint internal id;#Name
                            else if (s.Contains(";#"))
                            {
                                if(trace)
                                    DebugLog += "<li>Multivalue=" + s;
                                // Strips the leading "id;#" and a trailing ";#", then turns any
                                // remaining separators into commas. For example, "3;#Ann Lee;#"
                                // becomes "Ann Lee".
                                int idx = s.IndexOf(";#");
                                s = s.Substring(idx + 2);
                                if (s.EndsWith(";#"))
                                    s = s.Substring(0, s.Length - 2);
                                s = s.Replace(";#", ", ");
                                e.Row.Cells[k].Text = s;
                                
                            }
                            else
                            {
                                // HTML Links
                                if (s.Length > 7 && (s.Substring(0, 7) == "http://" || s.Substring(0, 8) == "https://"))
                                {
                                    string sl = s;
                                    int j3 = s.LastIndexOf(",");
                                    if (j3 >= 0)    // Alt text
                                    {
                                        sl = s.Substring(j3 + 1);
                                        s = s.Substring(0, j3);
                                    }
                                    // URLs ending in .jpg, .gif or .png (any letter case) render
                                    // as images; the alt text is not used for them.
                                    if (s.ToLower().EndsWith(".jpg") || s.ToLower().EndsWith(".gif") || s.ToLower().EndsWith(".png"))
                                    {
                                        e.Row.Cells[k].Text = "<img class=AETRimage src='" + s + "'>";
                                    }
                                    else
                                    {
                                        // For the dialog, the URL is HTML-decoded,
                                        // JavaScript-string-encoded and attribute-encoded, so it
                                        // fits inside the single-quoted script in the onclick
                                        // attribute.
                                        if (popup)
                                            e.Row.Cells[k].Text = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlDecode(s))) + "', title:'Details'})}tdql1();\" href=\"#\">" + sl + "</a>";
                                        else
                                            e.Row.Cells[k].Text = "<a href='" + s + "'>" + sl + "</a>";
                                    }
                                }
                                // Dates
                                else if (formats[i].StartsWith("/d"))
                                {
                                    // Only these four column names are reformatted. The format
                                    // string follows "/d" and defaults to "d", the short date; for
                                    // example, "/dyyyy-MM-dd" shows "2021-03-04". Text that does
                                    // not parse as a date is left as bound.
                                    if (columns[i] == "Created2" || columns[i] == "Modified2" || columns[i] == "DueDate2" || columns[i] == "StartDate2")
                                    {
                                        string form = formats[i].Substring(2);
                                        if (trace)
                                            DebugLog += "<li>RowDataBoundFormat:" + form;
                                        if (string.IsNullOrEmpty(form))
                                            form = "d";
                                        DateTime d;
                                        if (DateTime.TryParse(s, out d))
                                        {
                                            e.Row.Cells[k].Text = string.Format("{0:" + form + "}", d);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the failing column's index and name, then the loop moves on to the
                        // next column of the same row.
                        ErrorLog += "<br>Row Error in column " + i + "/" + columns[i] + ": " + ex.Message;

                        if (trace)
                            DebugLog += "<li>" + ex.StackTrace;
                    }
                }
            }

            // Footer totals are drawn only when total columns are configured.
            if (!string.IsNullOrEmpty(totalColumns))
            {
                if (e.Row.RowType == DataControlRowType.Footer)
                {
                    // The first cell carries the label. Bold is applied only when no totalStyle is
                    // set, and the AETRtotal class lets CSS style the row.
                    e.Row.Cells[0].Text = "Total:";
                    if (string.IsNullOrEmpty(totalStyle)) 
                        e.Row.Font.Bold = true;
                    e.Row.CssClass = "AETRtotal";
                    bool done = false;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        if (ColSumNames.Contains(columns[i]) && !done)
                        {
                            try
                            {
                                // ColSumNames and ColSumValue are parallel lists, so a column's
                                // position in ColSumNames indexes its sum.
                                int fi1 = ColSumNames.IndexOf(columns[i]);
                                int i1 = i;
                                if (Grid.AllowGrouping)
                                    i1 = i + 1;
                                e.Row.Cells[i1].HorizontalAlign = HorizontalAlign.Right;
                                e.Row.Cells[i1].CssClass = "ms-vb2";
                                // Sums use "n2" unless the column's format starts with "/c", whose
                                // remainder becomes the format. For example, 1234.5 with "n2"
                                // prints "1,234.50" under an English culture.
                                string f = "n2";
                                if(formats[i].StartsWith("/c"))
                                    f = formats[i].Substring(2);
                                e.Row.Cells[i1].Text = String.Format("{0:" + f + "}",ColSumValue[fi1]);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog += "<br>Column Total Error:" + ex.Message;
                            }
                        }
                    }
                }
            }
        }
    }
}
