/*
 * Renders the web part's HTML: an optional header, a row of KPI tiles showing per-status counts,
 * the child controls that hold the task grid, and client scripts for printing, dialog refresh,
 * group counts, group collapsing and iframe sizing. RenderContents reads state that other parts of
 * the partial class prepare, such as mode flags, totals and the collected error and debug text. It
 * writes that state in a fixed order, ending with the error log, license status, CSS and trace
 * output. DebugLog is appended to throughout and written last, so every trace line added during
 * rendering still appears.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace AETaskRollupWebpart
{
    public partial class AETaskRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        public static string licenseInfo = "";
        private static int AETaskRollupInstanceCounter = 0;
        /// <summary>
        /// HTML written verbatim after the child controls and before any inline client script, in
        /// every render mode that gets past the disabled check.
        /// </summary>
        private string ErrorLog = "";
        /// <summary>
        /// Collects HTML list items while trace is on; RenderContents wraps them in a ul element as
        /// the last thing it writes.
        /// </summary>
        private string DebugLog = "";
        /// <summary>
        /// Written after a line break only when non-empty.
        /// </summary>
        private string LicenseStatus = "";

        /* User Options */
        protected string _Template = "";
        protected string _SortBy = "";
        protected string _GroupBy = "";
        protected string _SearchFilter = "";
        protected string _PropertyFilter = "";
        protected string _HighlightFilter = "";
        protected bool _ShowHeader = true;
        protected bool _ShowPager = true;
        protected string _IncludeLists = "";
        protected string _SiteName = "";
        protected bool _SubsitesOnly = true;
        protected string _AlternateRowColor = "";
        protected string _Footer = "Nbr. of Tasks found: {n}";
        protected string _Options = "";
        protected string _LicenseKey = "";

        /// <summary>
        /// A non-empty sort expression suppresses the group-collapse script, so sorted results show
        /// all groups expanded.
        /// </summary>
        private string sortExp = "";
        private string sortDir = "";
        private int nbrTaskItems = 10;
        private string sortByAssignedTo = "";
        private string groupBy = "";
        private string groupDisplayName = "";
        private string searchFilter = "";
        private TextBox[] tbox = new TextBox[25];
        private DropDownList[] combo = new DropDownList[25];
        private ArrayList comboValues = new ArrayList();
        private string cssStyle = "";
        private string rowLimit = "";
        private string highlightStyle = "background-color";
        private string highlightValue = "#ffffcc";
        private List<int> rowIDs = new List<int>();

        private bool suppressErrors = true;
        private bool showAll = true;
        private bool displayGroupCount = true;
        private string addNewItem = "";
        /// <summary>
        /// Hidden at render time when there are no results and export is enabled.
        /// </summary>
        private LinkButton lbexport = new LinkButton();
        private string csvSep = ",";
        private string imagePath = "";
        private string iconSize = "";
        private bool useFeatureIcons = true;
        private string totalColumns = "";
        private string totalStyle = "";
        private ArrayList ColSumNames = new ArrayList();
        private ArrayList ColSumValue = new ArrayList();
        private string reloadButton = "";
        private string addNewItemTooltip = "Add new task";
        private string maxListLimit = "";
        private string wpHeader = "";
        private string template = "";
        private int nbrItemsPerList = 9999;
        private string percentBarColor = "";
        /// <summary>
        /// Read by index in the KPI loop, which uses entries 0 to nbrKPITiles-1, so nbrKPITiles
        /// must not exceed this length or the lengths of stati and statusColors.
        /// </summary>
        private int[] statusTotals = new int[19];
        private int nbrKPITiles = 5;
        /// <summary>
        /// Element id passed to the generated print function, which reads that element's innerHTML,
        /// so it must name an element on the page.
        /// </summary>
        private string printContainer = "";
        private string printButtonLabel = "Print..";
        private ArrayList dateColumns = new ArrayList();
        private ArrayList lookupColumns = new ArrayList();
        /// <summary>
        /// When non-empty, KPI tiles become clickable postback triggers and the grid is rendered
        /// below the tiles even in KPI mode.
        /// </summary>
        private string kpiFilters = "";
        private string statusField = "Status";
        private string subHeader = "";
        private int kpiFilterSelected = -1;
        private bool hideGroupBy = true;
        private bool checkAccess = true;
        private string myField = "";
        /// <summary>
        /// Overrides the localized link title that the collapse script searches for.
        /// </summary>
        private string expandLocale = "";
        private string footer = "";
        private bool openInDialog = true;
        /// <summary>
        /// Suffix of the parent page's iframe id 'AEIF_' + ifr that the SPFx script resizes.
        /// </summary>
        private string ifr = "";

        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            // A disabled part writes nothing at all, including errors and trace output.
            if (isDisabled)
                return;
            if (trace)
                DebugLog += "<li><b>RENDER</b>";
            if (!string.IsNullOrEmpty(wpHeader))
            {
                // In KPI mode the header goes in a clear:both paragraph so it starts below any
                // floated content.
                if (kpiMode)
                    writer.Write("<p style='clear:both'>" + wpHeader + "</p>");
                else
                    writer.Write(wpHeader);
            }
            // Gathers script fragments that are written together in one inline script block after
            // the error log.
            string clientScript = "";
            if (noResults && _ExportEnabled)
            {
                if (trace)
                    DebugLog += "<li>disabling Export button..";
                lbexport.Visible = false;
            }
            if (kpiMode)
            {
                string js, cursor;
                // Draws one floated square per status: the name at the top and the count from
                // statusTotals in large type at the bottom right.
                for (var i = 0; i < nbrKPITiles; i++)
                {
                    js = "";
                    cursor = "";
                    if (!string.IsNullOrEmpty(kpiFilters))
                    {
                        cursor = "cursor:pointer;";
                        // The postback argument carries the tile index, so the third tile posts
                        // 'AETRKPI_2'.
                        js = @"ONCLICK=""javascript:__doPostBack('__Page', 'AETRKPI_" + i + @"');javascript:return false;""";
                    }
                    // Tiles are 86px by default, 82px when shown as a tile, and 71px when the tile
                    // height from the 'h' query value is under 120; for example, h=100 gives 71.
                    int sizeKPI = 86;
                    if (isTile)
                    {
                        sizeKPI = 82;
                        float hTile = float.Parse(HttpContext.Current.Request.QueryString["h"]);
                        if (hTile < 120)
                            sizeKPI = 71;
                        // Shortens any status starting with 'Waiting' to fit the small tile; this
                        // changes the stati array in place, so later reads see the short name.
                        if (stati[i].StartsWith("Waiting"))
                            stati[i] = "Waiting";
                    }
                    writer.Write("<div class=AETRkpi " + js + " style='" + cursor + "position:relative;width:" + sizeKPI + "px;height:" +
                        sizeKPI + "px;float:left;margin-right:6px;margin-bottom:9px;padding:4px;background:" + statusColors[i] +
                        ";color:white'><p style='font:9pt Segoe UI'>" + stati[i] + "</p><p style='position:absolute;right:12px;bottom:5px;font:26pt Segoe UI Semilight'>" +
                        statusTotals[i] + "</p></div>");
                }
                if (!string.IsNullOrEmpty(subHeader))
                    writer.Write("<p style='clear:both'>" + subHeader + "</p>");
            }
            // The grid is skipped only in KPI mode without filters, where the tiles alone are the
            // output.
            if (!kpiMode || !string.IsNullOrEmpty(kpiFilters))
            {
                // Creates the child controls if CreateChildControls has not yet run, so
                // RenderChildren has something to render.
                this.EnsureChildControls();
                this.RenderChildren(writer);

                /* support printing for Chrome/Firefox */
                string userAgent = (HttpContext.Current.Request.UserAgent ?? "").ToLower(); // Do NOT use BrowserCapabilities.
                // A 'useragent' query value replaces the real header, letting a request force a
                // browser-specific script path.
                string overRide = HttpContext.Current.Request.QueryString["useragent"];
                if (!string.IsNullOrEmpty(overRide))
                    userAgent = overRide.ToLower(); // ?useragent=Chrome/xx
                // Lowercase substring tests, so any agent string containing 'chrome/' takes the
                // Chrome print path and the native click-event collapse path.
                bool hasChrome = userAgent.Contains("chrome/");
                bool hasFirefox = userAgent.Contains("firefox/");
                if (trace)
                    DebugLog += "<li>UserAgent=" + HttpUtility.HtmlEncode(userAgent) + "|Chrome=" + hasChrome;

                if (_PrintButton)
                {
                    // Separates the print link from the export link that precedes it.
                    if (ExportEnabled)
                        writer.Write("|&nbsp;");
                    string print = "/_layouts/images/AETaskRollupWebpart/print.gif";
                    // SharePoint 2013 and later serve layout images from the versioned '15'
                    // folder.
                    if (SPVersion >= 15)  // SP2013+ layouts folder
                        print = "/_layouts/15/images/AETaskRollupWebpart/print.gif";
                    // The link calls the instance-specific print function and passes it the id of
                    // the element to print.
                    writer.Write("<a ID='print' href='javascript:printTasks" + wpInstance + "(\"" + printContainer + "\");'><img src='" + print + "' title='print tasks..' border=0> " + printButtonLabel + "</a>");
                    // NOTE: Print function name with '??' is required to allow
                    //       multiple print functions on same page.

                    string script = "<script type='text/javascript'>";
                    // The Chrome variant copies the page head and the container's HTML into a new
                    // window through innerHTML; the other variant writes a complete document with
                    // document.write and stamps the window name with the current time, so each
                    // print opens a fresh window.
                    if (hasChrome)
                        script += @"function printTasks??(wpid) {
                          var printingHead = '';
                          if (document.getElementsByTagName != null) {
                            var HeadData= document.getElementsByTagName('HEAD');
                            if (HeadData.length > 0)
                            printingHead += HeadData[0].innerHTML;
                          }
                          var printingHTML = '<body style=\""background-color:white\"">\n';
                          //printingHTML += '[css]';
                          //printingHTML += '[tit]';
                          printingHTML += '<div class=ms-WPBody>';
                          var wpData = document.getElementById(wpid).innerHTML;
                          printingHTML += wpData;
                          printingHTML += '</div></body>';
                          var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');
                          printWindow.document.head.innerHTML = printingHead;
                          printWindow.document.body.innerHTML = printingHTML;
                          printWindow.document.close();
                          printWindow.focus();
                          printWindow.print();
                        }</script>";
                    else
                        script += @"function printTasks??(wpid) {
                          var printingHTML = '<HTML><HEAD>\n';
                          if (document.getElementsByTagName != null) {
                            var HeadData= document.getElementsByTagName('HEAD');
                            if (HeadData.length > 0)
                            printingHTML += HeadData[0].innerHTML;
                          }
                          printingHTML += '\n</HEAD><BODY style=\""background-color:white\"">\n';
                          //printingHTML += '[css]';
                          //printingHTML += '[tit]';
                          printingHTML += '<div class=ms-WPBody>';
                          var wpData = document.getElementById(wpid).innerHTML;
                          printingHTML += wpData;
                          printingHTML += '</div></BO';
                          printingHTML += 'DY></HTML>';
                          var uniqueName = new Date();
                          var windowName = 'PrintWebPart' + uniqueName.getTime();
                          var printWindow = window.open('',windowName,'toolbar,width=800,height=600,scrollbars,resizable,menubar');
                          printWindow.document.open();
                          printWindow.document.write(printingHTML);
                          printWindow.document.close();
                          printWindow.focus();
                          printWindow.print();
                        }</script>";
                    // Replaces the '??' placeholder with this instance's number, so two parts on
                    // one page produce printTasks1 and printTasks2, for example, rather than
                    // colliding.
                    script = script.Replace("printTasks??", "printTasks" + wpInstance);
                    writer.Write(script);
                }

                // Defines a global RefreshCallback for modal dialogs: a result of 1 reloads the
                // current path and query, which is encoded as a JavaScript string literal.
                var scriptExe = "";
                scriptExe += "<script type=\"text/javascript\">\n";
                scriptExe += "function RefreshCallback(dialogResult, returnValue) {\n";
                // With trace on, both dialog values are shown in alerts before the reload
                // decision.
                if (trace)
                {
                    scriptExe += "  alert(dialogResult);\n";
                    scriptExe += "  alert(returnValue);\n";
                }
                scriptExe += "  if (dialogResult == 1) location.href = '" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
                scriptExe += "};\n";
                scriptExe += "</script>\n";
                writer.Write(scriptExe);

                // At page startup, each group header row (class ms-gb) counts the rows that follow
                // it up to the next header, pager or total row and appends that count in
                // parentheses to its first cell.
                if (!string.IsNullOrEmpty(_GroupBy) && displayGroupCount)
                {
                    var groupCountScript = "<script type='text/javascript'>" +
                    @"var rows = document.getElementsByTagName('TR');
                    for (var i = 0; i < rows.length; i++) {
                        if (rows[i].className == 'ms-gb')
                        {
                            if (rows[i].nextElementSibling)
                            {
            	                var count = 0;
	                            var el = rows[i].nextElementSibling;
	                            while (el) {
	                                if (el.className != 'ms-gb' && el.className != 'AETRpager' && el.className != 'AETRtotal')
	                                    count++;
	                                else
	                                    break;
	                                el = el.nextElementSibling;
	                                }
                            }
                            else
                            {
            	                var count = 0;
	                            var el = rows[i].nextSibling;
	                            while (el) {
	                                if (el.className != 'ms-gb' && el.className != 'AETRpager' && el.className != 'AETRtotal')
	                                    count++;
	                                else
	                                    break;
	                                el = el.nextSibling;
	                                }
                            }
                            rows[i].children[0].innerHTML += ' <span dir=ltr>(' + count + ')</span>';
                        }
                    }
                    </script>";
                    // Registered under a fixed type and key, so only one copy runs per page; it
                    // scans every TR on the page, including those of other instances.
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "groupCount", groupCountScript);
                }
                // collapse groups
                if (!string.IsNullOrEmpty(_GroupBy) && _CollapseGroups && string.IsNullOrEmpty(sortExp))
                {
                    // The UI culture decides the localized title text; the site language is read
                    // only for the trace log.
                    int localeID = CultureInfo.CurrentUICulture.LCID;
                    if (trace)
                        DebugLog += "<li>Current Locale=" + localeID;
                    int siteLocaleID = (int)SPContext.Current.Web.Language;
                    if (trace)
                        DebugLog += "<li>Default Locale=" + siteLocaleID;
                    // Every built-in text is exactly 15 lowercase characters because the SP2010
                    // script compares the lowercased first 15 characters of a link title with it;
                    // an expandLocale value must follow the same rule to match.
                    string expand = "expand/collapse";

                    if (!string.IsNullOrEmpty(expandLocale))
                        expand = expandLocale;
                    else
                    {
                        // localize the msgstr
                        if (localeID == 1031) // German
                            expand = "erweitern/reduz";
                        if (localeID == 1034) // Spanish
                            expand = "expandir o cont";
                        if (localeID == 1036) // French
                            expand = "développer/rédu";
                        if (localeID == 1040) // Italian
                            expand = "espandi/comprim";
                        if (localeID == 1043) // Dutch
                            expand = "uitvouwen/samen";
                        if (localeID == 2070) // Portugese
                            expand = "expandir/fechar";
                    }

                    var script = "";
                    // The SP2010 script walks expanded group rows (isexp true) and clicks the
                    // expand link of every group after the first collapseCount; with keepOpen = 2,
                    // the third and later groups are collapsed.
                    if (SP2010)
                    {
                        script = "<script type='text/javascript'>";
                        script += "var keepOpen = " + collapseCount + ";";
                        script += @"var rows = document.getElementsByTagName('tr');
                        var numRows = rows.length;
                        var rowCount = 0;
                        for (var i = 0; i < numRows; ++i)
                        {
                            if (rows[i].getAttribute('isexp') != null && rows[i].getAttribute('isexp').toLowerCase() == 'true')
                            {
                               var tag = rows[i].firstChild.firstChild;
                               if (tag != null && tag.tagName.toLowerCase() == 'a')
                               {
                                 if (tag.title.substring(0,15).toLowerCase() == 'expand/collapse')
                                 {
                                    if (rowCount >= keepOpen) tag.fireEvent('onclick');
                                 }
                               }
                               rowCount++; 
                            }
                        }
                        </script>";
                        // The substitution runs only for non-English (1033) UI cultures, so under
                        // English an expandLocale override is ignored.
                        if (localeID != 1033)
                            script = script.Replace("expand/collapse", expand);
                        if (hasChrome || hasFirefox)
                        {
                            script = script.Replace("tag.fireEvent('onclick')", "tag.dispatchEvent(new MouseEvent('click'))");  // 'fireEvent' not supported in Chrome+Firefox
                        }
                    }
                    else
                    {
                        // Other versions click every link whose whole title equals
                        // 'expand/collapse', with no localization and no groups kept open.
                        script = @"<script type='text/javascript'>
                        var aeRows = document.getElementsByTagName('a');
                        var numRows = aeRows.length;
                        for (var i=0; i<numRows; ++i) {
                          if (aeRows[i].title.toLowerCase() == 'expand/collapse') aeRows[i].fireEvent('onclick');
                        }</script>";
                        if (hasChrome || hasFirefox)
                            script = script.Replace("aeRows[i].fireEvent('onclick')", "aeRows[i].dispatchEvent(new MouseEvent('click'))");  // 'fireEvent' not supported in Chrome+Firefox
                    }
                    // Registered under a fixed key, so only one collapse script is emitted per
                    // page.
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "collapseGroups", script);
                }

                // Fix ms-gb being set on the 'Pager' part.
                // For some reason group headers always have a 'previous' SIBLING, whereas the Pager part, even though its reported as c/o the group header, does not.
                if (!string.IsNullOrEmpty(groupBy) && _NbrItems > 0)
                    clientScript += @"
                        if (!document.getElementsByClassName) {
                            var e = document.querySelectorAll('.AETRpager');
                            for (var i = 0, len = e.length; i < len; i++) {
                                e[i].setAttribute('ishdr','true')
                            }
                        }
                        else {
                            var e = document.getElementsByClassName('AETRpager');
                            for (var i = 0, len = e.length; i < len; i++) {
                                e[i].setAttribute('ishdr','true')
                            }
                        }";
            }

            // Errors are written even in KPI-only mode, after any grid and scripts.
            writer.Write(ErrorLog);

            if (!string.IsNullOrEmpty(clientScript))
                writer.Write("<script type='text/javascript'>" + clientScript + "</script>");
            if (LicenseStatus != "")
                writer.Write("<br>" + LicenseStatus);

            // On SharePoint 2013 and later, the dialog library is loaded on demand so that
            // RefreshCallback and item dialogs can use SP.UI.ModalDialog.
            if (SPVersion >= 15)
            {
                writer.Write("<script type=\"text/javascript\">\n");
                writer.Write("SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n");
                writer.Write("</script>\n");
            }

            // Tile mode uses a tighter top margin above the footer.
            int footerMargin = 10;
            if (isTile)
                footerMargin = 4;
            // The footer rule is prepended to cssStyle, so rules already in cssStyle come after it
            // in the emitted style block.
            cssStyle = ".AETRfooter {margin:" + footerMargin + "px 0 0 0 !important;border-top:1px solid silver} " + cssStyle;
            writer.Write("<style>" + cssStyle + "</style>");

            // In SPFx mode the output runs inside an iframe; the script sizes the parent's iframe
            // and defines openItem and openItem2 for navigation.
            if (isSPFx)
            {
                var h = "";
                // A height passed in the query string is reused on load, so the iframe keeps its
                // height across postbacks instead of being measured again.
                if (HttpContext.Current.Request.QueryString["h"] != null) // retain container height during postbacks
                    h = HttpContext.Current.Request.QueryString["h"];
                var script = @"<script type=""text/javascript"">
                var ifh = '';
                ";
                if (!string.IsNullOrEmpty(h))
                    script += @"window.onload=function() {window.parent.document.getElementById('AEIF_" + ifr + "').height='" + HttpUtility.JavaScriptStringEncode(h) + "'};\n";
                else
                {
                    script += @"window.onload=function() {";
                    // Without that value, the height is measured from this control's rendered
                    // scrollHeight once the page has loaded.
                    script += @"ifh = document.getElementById('" + ClientID + "').scrollHeight;\n";
                    script += @"window.parent.document.getElementById('AEIF_" + ifr + "').height = ifh};\n";
                }
                // openItem turns '&hh=0' in the target URL into an encoded '&h=' with the measured
                // height, so the next page can keep the height; openItem2 fixes the iframe at 650
                // and navigates.
                script += @"function openItem(url) {
                  if (ifh !='') url = url.replace('&hh=0','%26h=' + ifh);
                  window.location.href = url;
                };
                function openItem2(url) {
                  window.parent.document.getElementById('AEIF_" + ifr + @"').height=650;
                  location.href = url;
                };
                </script>
                ";
                writer.Write(script);
            }

            // An evaluation notice is shown only in tile mode when Licensed is 0.
            if (isTile && Licensed == 0)
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.sample-vendor.example/apps/page.asp?Q=5823' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='http://www.sample-vendor.example' target=_blank>SAMPLE VENDOR LTD</a></div>");
            // The trace list is written last so it includes every entry appended during this
            // render.
            if (trace)
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + DebugLog + "</ul>");
        }
    }
}
