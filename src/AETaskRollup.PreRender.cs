/*
 * Runs in the web part's pre-render stage. It first decides whether the part may render at all: it
 * stops when the part is disabled, has no template, or fails the license or evaluation check. It
 * then configures a RollupBuilder with an SPSiteDataQuery. The query covers which lists or list
 * template to search, the view fields, the web scope, the row limit, and CAML ordering and
 * filtering. Many of these settings can be overridden from the request query string, especially in
 * tile mode. The method then runs BuildRollup with elevated privileges, collecting messages in
 * DebugLog, ErrorLog and LicenseStatus.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.ComponentModel;
using System.Timers;

namespace AETaskRollupWebpart
{
    #region CLASS AETaskRollup
    public partial class AETaskRollup : WebPart
    {

        #region virtual methods
        protected override void OnPreRender(EventArgs e)
        {
            #region Initialize

            // The group context is created before any early return and is handed to the builder
            // later, so BuildRollup and the group logic see the same display settings.
            GroupFieldContext groupState = new GroupFieldContext();
            groupState.Rollup = this;

            // A disabled part returns silently: nothing is logged and no query is built.
            if (this.isDisabled)
            {
                return;
            }

            if (this.trace)
            {
                this.DebugLog += "<li><b>PreRender</b>";
            }

            if (this.trace)
            {
                this.DebugLog += "<li>Connection received=" + this.myField;
            }

            // With no template configured there is nothing to render into, so the method stops
            // after asking for configuration and never reaches licensing or the query.
            if (string.IsNullOrEmpty(this.template))
            {
                this.ErrorLog += "<br>Please configure the Task Rollup Web Part";
                return;
            }

            #endregion
            #region licensing

            // The license key is resolved in order of precedence. The part's own property comes
            // first, then the AETR app setting, then AEWB, then a License.txt file, and for tiles
            // finally the lk query string parameter.
            string lk = this._LicenseKey;
            if (string.IsNullOrEmpty(lk))
            {
                lk = ConfigurationSettings.AppSettings["AETR"];
            }
            if (string.IsNullOrEmpty(lk))
            {
                lk = ConfigurationSettings.AppSettings["AEWB"];
            }
            // The install date is stamped only once, only for non-tile parts with no key, and only
            // while it still holds DateTime.MinValue. This starts the evaluation clock on first
            // render.
            if (!this.isTile && this.InstallDate == DateTime.MinValue)
            {
                //Set install date if never set
                if (string.IsNullOrEmpty(lk))
                {
                    try
                    {
                        bool inPersonalization = false;
                        // A non-null WebPartManager is treated as personalization being available,
                        // and edit display mode is also noted in wpEditing.
                        WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(this.Page);
                        if (wpm != null)
                        {
                            //only if in personalization
                            inPersonalization = true;
                            if (wpm.DisplayMode == WebPartManager.EditDisplayMode)
                            {
                                this.wpEditing = true;
                            }
                        }

                        // SetPersonalizationDirty asks the WebPartManager to persist the new
                        // install date. Without it, the date would be reset on every request and
                        // the evaluation period would never run out.
                        this.InstallDate = DateTime.Now;
                        if (inPersonalization)
                        {
                            //and save it to personalization
                            this.SetPersonalizationDirty();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures here only add a message to ErrorLog; licensing continues with
                        // whatever InstallDate now holds.
                        this.ErrorLog += "Web Part Manager:" + ex.Message;
                    }
                }
            }

            // The physical path of the layouts folder is used twice: to detect the SharePoint hive
            // version and to find the feature's License.txt.
            string lay = HttpContext.Current.Server.MapPath("~\\_layouts");

            if (this.trace)
            {
                this.DebugLog += "<li>Layouts=" + lay;
            }

            // SP2010 becomes true when the mapped path contains a \14\ or \15\ hive folder.
            this.SP2010 = lay.Contains("\\14\\") || lay.Contains("\\15\\");

            if (this.trace)
            {
                this.DebugLog += "<li>2010/2013=" + this.SP2010;
            }

            //Get License from WSP Folder
            if (string.IsNullOrEmpty(lk))
            {
                try
                {
                    // The path is rewritten from the 14 hive to the 15 or 16 hive to match
                    // SPVersion before the license file is looked up.
                    if (this.SPVersion == 15)
                    {
                        lay = lay.Replace("\\14", "\\15");
                    }
                    else if (this.SPVersion == 16)
                    {
                        lay = lay.Replace("\\14", "\\16");
                    }

                    // The last path segment is dropped and the feature folder is appended. For
                    // example, C:\x\TEMPLATE\LAYOUTS becomes
                    // C:\x\TEMPLATE\Features\AETaskRollupWebpart\License.txt.
                    int idx = lay.LastIndexOf("\\");
                    string fn = lay.Substring(0, idx) + "\\Features\\AETaskRollupWebpart\\License.txt";

                    System.IO.StreamReader leer = new System.IO.StreamReader(fn);
                    lk = leer.ReadToEnd();
                    leer.Close();

                }
                catch (Exception ex)
                {
                    // A missing or unreadable file is logged to DebugLog even when tracing is off,
                    // and lk stays empty.
                    this.DebugLog += "<li>License File Read Error:" + ex.Message;
                }
            }

            // Only tiles may take the key from the lk query string parameter.
            if (string.IsNullOrEmpty(lk))
            {
                if (this.isTile)
                {
                    lk = HttpContext.Current.Request.QueryString["lk"];
                }
            }

            // With no key at all, a non-tile part runs on the 30-day evaluation measured from the
            // _InstallDate backing field. Installed 10 days ago gives Licensed = 4 and "20 days
            // left"; 31 days gives the expired message and Licensed stays 0. A tile with no key
            // sets no status here.
            if (string.IsNullOrEmpty(lk))
            {
                if (!this.isTile)
                {
                    //Check Install Date
                    TimeSpan ts = DateTime.Now - this._InstallDate;
                    if (ts.Days > 30)
                    {
                        this.LicenseStatus = "30 day Evaluation period has expired!";
                        AETaskRollup.licenseInfo = "";
                    }
                    else
                    {
                        this.Licensed = 4;
                        AETaskRollup.licenseInfo = "30 day Evaluation period: " + (30 - ts.Days) + " days left";
                    }
                }
            }
            else
            {
                //Check License Key
                try
                {
                    // The status defaults to "Invalid License Key" before parsing, so any key that
                    // does not pass every later test keeps that message.
                    AETaskRollup.licenseInfo = "";
                    this.LicenseStatus = "Invalid License Key";

                    // The key is expected to have at least six dash-separated segments. Fewer
                    // segments, or non-numeric segments 2 to 5, throw and end in the catch below
                    // as "License Key Error".
                    string[] spl = lk.Split('-');

                    // Only AETR keys whose second segment is 2 or 3, or any AEWB key, go on to the
                    // numeric checks.
                    if ((spl[0] == "AETR" && (spl[1] == "2" || spl[1] == "3")) || spl[0] == "AEWB")
                    {

                        int ins = int.Parse(spl[2]);
                        int dur = int.Parse(spl[3]);
                        int typ = int.Parse(spl[4]);

                        // On SPVersion 16, a non-type-11 key whose duration is below the fixed
                        // threshold is rejected for that platform. Builds above 10000 have a
                        // higher threshold than other 16 builds.
                        if (SPVersion == 16 && SPBuild > 10000 && dur < 28130 && typ != 11)
                        {
                            this.LicenseStatus = "No valid SP 2019 License Key";
                        }
                        else if (SPVersion == 16 && dur < 27254 && typ != 11)
                        {
                            this.LicenseStatus = "No valid SP 2016 License Key";
                        }
                        else
                        {
                            // The expected checksum comes from the three numeric segments plus a
                            // value built from the third and fourth letters of the prefix, modulo
                            // 999. AEWB keys instead use the first two numbers modulo 99.
                            int l6 = (spl[0][2] - 64) * 1000 + (spl[0][3] - 64);
                            int checksum = (ins + dur + typ + l6) % 999;
                            if (spl[0] == "AEWB")
                            {
                                checksum = (ins + dur) % 99;
                            }

                            // The checksum must equal the sixth segment. The key is then valid
                            // while the number of days elapsed since the fixed reference date does
                            // not exceed dur.
                            if (checksum == int.Parse(spl[5]))
                            {
                                DateTime today = new DateTime(1951, 10, 17);
                                TimeSpan ts = DateTime.Now - today;
                                int nr = ts.Days;

                                if (nr <= dur)
                                {
                                    this.LicenseStatus = "";
                                    this.Licensed = 4;
                                    // Type 11 keys are licensed but also show the days remaining,
                                    // computed as dur minus the elapsed days.
                                    if (typ == 11)
                                    {
                                        this.LicenseStatus = "Evaluation copy:" + (dur - nr) + " days left";
                                    }
                                }
                                else
                                {
                                    this.LicenseStatus = "Trial License has expired!";
                                }
                            }
                        }

                    }
                }
                catch
                {
                    this.LicenseStatus = "License Key Error";
                }
            }

            // Licensed is still 0 when no check above succeeded. A non-tile part then shows the
            // evaluation notice and stops before any query is built; tiles carry on regardless.
            if (this.Licensed == 0 && !this.isTile)
            {
                this.LicenseStatus += "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5823'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2024 <a href='http://www.vendor.example'>Northwind Tools Ltd</a>)";
                return;
            }
            #endregion

            #region Query Properties

            // The group field name is shown unless groupBy ends in /suppress. That suffix is also
            // removed from groupBy itself.
            groupState.displayGroupFieldName = true;
            if (!string.IsNullOrEmpty(this.groupBy))
            {
                if (this.groupBy.EndsWith("/suppress"))
                {
                    groupState.displayGroupFieldName = false;
                    this.groupBy = this.groupBy.Replace("/suppress", "");
                }
            }

            // A "|" separates the internal group field from its display name. "Status|Task
            // Status/suppress" ends with groupBy "Status", groupDisplayName "Task Status", and the
            // name hidden.
            this.groupDisplayName = this.groupBy;

            if (this.groupBy.Contains("|"))
            {
                int idx = this.groupBy.IndexOf("|");
                this.groupDisplayName = this.groupBy.Substring(idx + 1);
                this.groupBy = this.groupBy.Substring(0, idx);
            }

            // The builder carries the query and all request-derived settings into BuildRollup. The
            // finally block below relies on its taskSite and mySite.
            RollupBuilder builder = new RollupBuilder();
            try
            {
                builder.GroupState = groupState;

                builder.mySite = null;
                // The site comes from the AETR_Site app setting, then from _SiteName. If neither
                // is set, the current context site is used.
                builder.taskSite = ConfigurationSettings.AppSettings["AETR_Site"];
                if (string.IsNullOrEmpty(builder.taskSite))
                {
                    builder.taskSite = this._SiteName;
                }
                if (!string.IsNullOrEmpty(builder.taskSite))
                {
                    // An SPSite opened from a URL is owned by this method and is disposed in the
                    // finally block.
                    builder.mySite = new SPSite(builder.taskSite);
                }
                else
                {
                    // The context site is not opened here, so it is not disposed below.
                    builder.mySite = SPContext.Current.Site;
                }


                builder.query = new SPSiteDataQuery();

                // MaxListLimit is added only to the ServerTemplate form of the Lists element,
                // never to an explicit list of IDs.
                string listLimitAttribute = "";
                if (!string.IsNullOrEmpty(this.maxListLimit))
                {
                    listLimitAttribute = " MaxListLimit=\"" + this.maxListLimit + "\"";
                }

                // The list type selects the SharePoint list template ID that is searched, with 107
                // used when no case matches.
                string serverTemplate = "107";
                switch (this._ListType)
                {
                    case ListTypes.Tasks:
                        serverTemplate = "107";
                        break;
                    case ListTypes.Issues:
                        serverTemplate = "1100";
                        break;
                    case ListTypes.Gantt:
                        serverTemplate = "150";
                        break;
                    case ListTypes.Custom:
                        serverTemplate = "100";
                        break;
                    case ListTypes.Timeline:
                        serverTemplate = "171";
                        break;
                }

                // Tiles always search template 171 unless the listtype query parameter supplies
                // another template.
                if (this.isTile)
                {
                    serverTemplate = "171";
                    if (HttpContext.Current.Request.QueryString["listtype"] != null)
                    {
                        serverTemplate = HttpContext.Current.Request.QueryString["listtype"];
                    }
                }

                string includeLists = this._IncludeLists;
                // An includelists query parameter replaces the configured list selection for every
                // part, not only tiles.
                if (HttpContext.Current.Request.QueryString["includelists"] != null)
                {
                    includeLists = HttpContext.Current.Request.QueryString["includelists"];
                }
                // A trailing /id= overrides the template. "a;b/id=101" yields serverTemplate "101"
                // and includeLists "a;b".
                if (includeLists.Contains("/id="))
                {
                    int ix = includeLists.IndexOf("/id=");
                    serverTemplate = includeLists.Substring(ix + 4);
                    includeLists = includeLists.Substring(0, ix);
                }

                if (this.trace)
                {
                    this.DebugLog += "<li>List ID=" + serverTemplate;
                }

                builder.hasIncludes = !string.IsNullOrEmpty(includeLists);

                bool listsSelected = false;
                if (builder.hasIncludes)
                {
                    // Two explicit forms are recognized: URL-encoded list GUIDs starting with %7B,
                    // or list URLs starting with http.
                    if (includeLists.StartsWith("%7B") || includeLists.StartsWith("http"))
                    {
                        if (includeLists.StartsWith("http"))
                        {
                            // Each semicolon-separated URL is opened in its own disposed SPSite
                            // and SPWeb, and its list ID is rewritten into the %7B form. This lets
                            // both forms share the GUID path below.
                            string[] u = includeLists.Split(';');
                            includeLists = "";
                            for (int i = 0; i < u.Length; i++)
                            {
                                using (SPSite s = new SPSite(u[i]))
                                {
                                    using (SPWeb listWeb = s.OpenWeb())
                                    {
                                        SPList eList = listWeb.GetList(u[i]);
                                        if (i > 0)
                                        {
                                            includeLists += ";";
                                        }
                                        includeLists += "%7B" + eList.ID.ToString();
                                    }
                                }
                            }
                        }
                        // Each ID is decoded by removing %7B and %7D and turning %2D into "-". It
                        // is then XML-escaped into a List element, so only those lists are
                        // queried.
                        if (includeLists.StartsWith("%7B"))
                        {
                            string listElements = "";
                            foreach (string listId in includeLists.Split(';'))
                            {
                                string li = listId;
                                li = li.Replace("%7B", "");
                                li = li.Replace("%7D", "");
                                li = li.Replace("%2D", "-");
                                if (this.trace)
                                {
                                    this.DebugLog += "<li>List ID=" + li;
                                }
                                listElements = listElements + "<List ID=\"" + SecurityElement.Escape(li) + "\" />";
                            }
                            builder.query.Lists = "<Lists>" + listElements + "</Lists>";
                            // hasIncludes is cleared once the lists are named explicitly in the
                            // query's Lists element.
                            builder.hasIncludes = false;
                        }
                        listsSelected = true;
                    }
                }

                // Without explicit lists, every list of the chosen template in scope is queried,
                // and includeLists stays as text for the builder.
                if (!listsSelected)
                {
                    // "{site}" becomes the current web's server-relative URL without its leading
                    // slash plus "/"; for example, /sites/team becomes sites/team/.
                    if (includeLists == "{site}")
                    {
                        //restrict to site, no subsites

                        includeLists = includeLists.Replace("{site}", SPContext.Current.Web.ServerRelativeUrl.Substring(1) + "/");
                    }

                    builder.query.Lists = "<Lists ServerTemplate=\"" + SecurityElement.Escape(serverTemplate) + "\"" + listLimitAttribute + "/>";
                }

                if (this.trace)
                {
                    this.DebugLog += "<li>IncludeLists=" + includeLists;
                }

                // The include entries are lower-cased. An empty includeLists still yields a
                // one-element array holding an empty string.
                builder.includes = includeLists.ToLower().Split(';');

                // With custom columns, ListId, Site and ParentWebUrl are skipped, as they are not
                // requested as view fields. Spaces are encoded as _x0020_ in place in the columns
                // array.
                if (this.useCustomColumns)
                {
                    for (int i = 0; i < this.columns.Length; i++)
                    {
                        if (this.columns[i] != "ListId" && this.columns[i] != "Site" && this.columns[i] != "ParentWebUrl")
                        {
                            if (this.columns[i].Contains(" "))
                            {
                                this.columns[i] = this.columns[i].Replace(" ", "_x0020_");
                            }
                            if (this.columns[i] == "AssignedTo")
                            {
                                builder.query.ViewFields += "<FieldRef Name='" + this.columns[i] + "' Type='User' Nullable='TRUE' />";
                            }
                            else
                            {
                                builder.query.ViewFields += "<FieldRef Name='" + this.columns[i] + "' />";
                            }
                        }
                    }
                    // Template 101 additionally requests content type information.
                    if (serverTemplate == "101")
                    {
                        builder.query.ViewFields += "<FieldRef Name='ContentTypeId' />";
                        builder.query.ViewFields += "<FieldRef Name='ContentType' />";
                    }
                }
                else
                {
                    // Without custom columns a fixed base set is requested, and list-type-specific
                    // fields are added to it.
                    builder.query.ViewFields = "<FieldRef Name=\"ID\"/>";
                    builder.query.ViewFields += "<FieldRef Name=\"Title\"/>";
                    builder.query.ViewFields += "<FieldRef Name='Author' Type='User' Nullable='TRUE' />";
                    builder.query.ViewFields += "<FieldRef Name='Editor' Type='User' Nullable='TRUE' />";
                    builder.query.ViewFields += "<FieldRef Name='Created' Type='Date' />";
                    builder.query.ViewFields += "<FieldRef Name='Modified' Type='Date' />";

                    switch (this._ListType)
                    {
                        case ListTypes.Tasks:
                            builder.query.ViewFields += "<FieldRef Name='PercentComplete' />";
                            builder.query.ViewFields += "<FieldRef Name='StartDate' Type='Date' />";
                            builder.query.ViewFields += "<FieldRef Name='Body' />";
                            break;
                        case ListTypes.Issues:
                            builder.query.ViewFields += "<FieldRef Name='Comment' />";
                            builder.query.ViewFields += "<FieldRef Name='Category' />";
                            break;
                        case ListTypes.Gantt:
                            builder.query.ViewFields += "<FieldRef Name='PercentComplete' />";
                            builder.query.ViewFields += "<FieldRef Name='StartDate' Type='Date' />";
                            builder.query.ViewFields += "<FieldRef Name='Body' />";
                            break;
                        case ListTypes.Timeline:
                            builder.query.ViewFields += "<FieldRef Name='PercentComplete' />";
                            builder.query.ViewFields += "<FieldRef Name='StartDate' Type='Date' />";
                            builder.query.ViewFields += "<FieldRef Name='Body' />";
                            builder.query.ViewFields += "<FieldRef Name='ParentID' Type='Lookup' Nullable='True' />";
                            break;
                    }

                    // Every list type except Custom also requests assignment, due date, priority
                    // and the configured status field.
                    if (this._ListType != ListTypes.Custom)
                    {
                        builder.query.ViewFields += "<FieldRef Name='AssignedTo' Type='User' Nullable='TRUE' />";
                        builder.query.ViewFields += "<FieldRef Name='DueDate' Type='Date' />";
                        builder.query.ViewFields += "<FieldRef Name='Priority' />";
                        builder.query.ViewFields += "<FieldRef Name='" + this.statusField + "' />";
                    }
                    builder.query.ViewFields += "<FieldRef Name=\"ContentType\"/>";
                }

                builder.customUserColumn = "";
                // The second pass handles prefixed columns: "*" adds an extra field and "#" adds a
                // date field that is also recorded in dateColumns. The headers and formats arrays
                // are read at the same index, so they must be at least as long as columns.
                for (int i = 0; i < this.columns.Length; i++)
                {
                    bool isDateColumn = this.columns[i].StartsWith("#");
                    if (this.columns[i].StartsWith("*") || isDateColumn)
                    {
                        if (this.headers[i].StartsWith("*") || this.headers[i].StartsWith("#"))
                        {
                            // The prefix is stripped from both header and column, so later code
                            // sees plain names.
                            this.headers[i] = this.headers[i].Substring(1);
                        }

                        this.columns[i] = this.columns[i].Substring(1);
                        this.columns[i] = this.columns[i].Replace(" ", "_x0020_");
                        // A /user format requests the field as a User type and records it as
                        // customUserColumn; with several such columns the last one wins.
                        if (this.formats[i].StartsWith("/user"))
                        {
                            builder.query.ViewFields += "<FieldRef Name='" + this.columns[i] + "' Type='User' Nullable='TRUE' />";
                            builder.customUserColumn = this.columns[i];
                        }
                        else if (isDateColumn)
                        {
                            this.dateColumns.Add(this.columns[i]);
                            builder.query.ViewFields += "<FieldRef Name='" + this.columns[i] + "' Type='Date' />";
                        }
                        else
                        {
                            builder.query.ViewFields += "<FieldRef Name='" + this.columns[i] + "' />";
                        }
                    }
                    // /lookup columns are recorded whether or not they carried a prefix.
                    if (this.formats[i].StartsWith("/lookup"))
                    {
                        this.lookupColumns.Add(this.columns[i]);

                        if (this.trace)
                        {
                            this.DebugLog += "<li>Lookup Column=" + this.columns[i];
                        }
                    }
                }
                if (this.trace)
                {
                    // Angle brackets are swapped for square ones so the XML shows as text in the
                    // debug output.
                    this.DebugLog += "<li>Fields=" + builder.query.ViewFields.Replace("<", "[").Replace(">", "]");
                }

                bool subsitesOnly = this._SubsitesOnly;
                // subsitesonly=1 or 0 in the query string overrides the property; any other value
                // leaves it unchanged.
                if (this.Page.Request.QueryString["subsitesonly"] == "1")
                {
                    subsitesOnly = true;
                }
                else if (this.Page.Request.QueryString["subsitesonly"] == "0")
                {
                    subsitesOnly = false;
                }

                if (this.trace)
                {
                    this.DebugLog += "<li>Scope=" + subsitesOnly;
                }

                // Recursive searches from the query's web downward, while SiteCollection searches
                // the whole site collection.
                if (subsitesOnly)
                {
                    builder.query.Webs = "<Webs Scope=\"Recursive\"/>";
                }
                else
                {
                    builder.query.Webs = "<Webs Scope=\"SiteCollection\"/>";
                }

                if (!string.IsNullOrEmpty(this.rowLimit))
                {
                    // A non-numeric rowLimit throws here and is reported through the outer catch.
                    builder.query.RowLimit = uint.Parse(this.rowLimit);
                }

                #endregion

                #region Query Options

                string resultOrder = this._SortBy;

                if (this.isTile && HttpContext.Current.Request.QueryString["sortby"] != null)
                {
                    resultOrder = HttpContext.Current.Request.QueryString["sortby"];
                }

                if (!string.IsNullOrEmpty(resultOrder))
                {
                    // An order mentioning AssignedTo is handled outside CAML. The whole string is
                    // kept in sortByAssignedTo, any ListId or Site flags are set, and no OrderBy
                    // is built from it.
                    if (resultOrder.Contains("AssignedTo"))
                    {
                        this.sortByAssignedTo = resultOrder;
                        if (resultOrder.Contains("ListId"))
                        {
                            this.sortByListId = true;
                        }
                        if (resultOrder.Contains("Site"))
                        {
                            this.sortByWebId = true;
                        }
                        resultOrder = "";
                    }
                    else
                    {
                        // The ListId and Site pseudo-columns become flags and are removed from the
                        // list. "Site,Title/desc,ListId" becomes "Site,Title/desc," and then
                        // "Site,Title/desc" after trimming; removing Site gives ",Title/desc",
                        // which trims to "Title/desc".
                        if (resultOrder.Contains("ListId"))
                        {
                            resultOrder = resultOrder.Replace("ListId", "");
                            resultOrder = resultOrder.Trim(',');
                            resultOrder = resultOrder.Replace(",,", ",");
                            this.sortByListId = true;
                        }
                        if (resultOrder.Contains("Site"))
                        {
                            resultOrder = resultOrder.Replace("Site", "");
                            resultOrder = resultOrder.Trim(',');
                            resultOrder = resultOrder.Replace(",,", ",");
                            this.sortByWebId = true;
                        }
                    }
                }

                string caml = "";

                #region Sort Expression

                // An interactive sort expression takes priority over the configured order. Its
                // pseudo-columns and user columns only set flags.
                if (this.sortExp != "")
                {
                    if (this.trace)
                    {
                        this.DebugLog += "<li>Sort Expression=" + this.sortExp + "/" + this.sortDir + ";" + builder.customUserColumn;
                    }

                    if (this.sortExp == "Site")
                    {
                        this.sortByWebId = true;
                    }
                    else if (this.sortExp == "ListId")
                    {
                        this.sortByListId = true;
                    }
                    else if (this.sortExp == "AssignedTo")
                    {
                        this.sortByAssignedTo = "AssignedTo";
                    }
                    else if (this.sortExp == builder.customUserColumn)
                    {
                        this.sortByAssignedTo = builder.customUserColumn;
                    }
                    else
                    {
                        string asc = "TRUE";
                        if (this.sortDir == "desc")
                        {
                            asc = "FALSE";
                        }
                        caml += "<OrderBy>";
                        // The group field is ordered first, ascending, so rows of a group stay
                        // together. This is skipped when sorting by list or site.
                        if (!string.IsNullOrEmpty(this.groupBy) && !this.sortByListId && !this.sortByWebId)
                        {
                            caml += "<FieldRef Name=\"" + this.groupBy + "\" Ascending='TRUE' />";
                        }
                        caml += "<FieldRef Name=\"" + this.sortExp.Replace(" ", "_x0020_") + "\" Ascending=\"" + asc + "\"/>";
                        caml += "</OrderBy>";
                    }
                }
                else if (!string.IsNullOrEmpty(resultOrder))
                {
                    if (this.trace)
                    {
                        this.DebugLog += "<li>SortBy=" + resultOrder;
                    }
                    caml += "<OrderBy>";
                    // Entries are split on comma or semicolon, and a /desc suffix makes that field
                    // descending. "Title/desc;DueDate" orders Title descending, then DueDate
                    // ascending.
                    string[] cols = resultOrder.Split(new Char[] { ',', ';' });
                    for (int x = 0; x < cols.Length; x++)
                    {
                        string asc = "TRUE";
                        if (cols[x].EndsWith("/desc"))
                        {
                            cols[x] = cols[x].Replace("/desc", "");
                            asc = "FALSE";
                        }
                        caml += "<FieldRef Name='" + SecurityElement.Escape(cols[x].Trim()) + "' Ascending='" + asc + "' />";
                    }
                    caml += "</OrderBy>";
                }

                #endregion
                #region Property Filter

                // A property filter starting with "@" holds a CAML where clause; other values pass
                // to the builder unchanged.
                builder.propertyFilter = this._PropertyFilter;

                if (this.isTile)
                {
                    //Tile overrides Standard Query

                    string filter = "";
                    // In tile mode the filter query parameter replaces the configured filter.
                    // "open" excludes Completed items, and "AssignedTo=" followed by a name
                    // filters by user.
                    if (HttpContext.Current.Request.QueryString["filter"] != null)
                    {
                        filter = HttpContext.Current.Request.QueryString["filter"];
                    }
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (filter == "open")
                        {
                            builder.propertyFilter = "@<Neq><FieldRef Name='Status' /><Value Type='Choice'>Completed</Value></Neq>";
                        }
                        if (filter.StartsWith("AssignedTo="))
                        {
                            int i = filter.IndexOf("AssignedTo");
                            // Skipping 11 characters removes "AssignedTo=". The value "{username}"
                            // is replaced by the current user's display name.
                            string m = filter.Substring(i + 11);
                            if (m == "{username}")
                            {
                                SPUser user = SPContext.Current.Web.CurrentUser;
                                if (user != null)
                                {
                                    if (this.trace)
                                    {
                                        this.DebugLog += "<li>CurrentUser=" + user.Name + "|" + user.LoginName;
                                    }
                                    m = user.Name;
                                }
                            }
                            builder.propertyFilter = "@<Eq><FieldRef Name='AssignedTo' /><Value Type='User'>" + SecurityElement.Escape(m) + "</Value></Eq>";
                        }
                    }
                }

                // After the leading "@", a second "@" splits the text: the part before it becomes
                // the CAML Where and the part after it stays as propertyFilter. For example,
                // "@<Eq>..</Eq>@x" gives Where "<Eq>..</Eq>" and propertyFilter "x".
                if (builder.propertyFilter.StartsWith("@"))
                {
                    string filter = builder.propertyFilter.Substring(1);
                    builder.propertyFilter = "";
                    int separator = filter.IndexOf("@");
                    if (separator > 0)
                    {
                        builder.propertyFilter = filter.Substring(separator + 1);
                        if (this.trace)
                        {
                            this.DebugLog += "<li>Filter=" + builder.propertyFilter;
                        }
                        filter = filter.Substring(0, separator);
                    }
                    // "{username}" inside the where clause becomes the escaped display name of the
                    // current user; without a current user the placeholder stays.
                    if (filter.Contains("{username}"))
                    {
                        SPUser user = SPContext.Current.Web.CurrentUser;
                        if (user != null)
                        {
                            filter = filter.Replace("{username}", SecurityElement.Escape(user.Name));
                        }
                    }
                    // The Where element is appended after any OrderBy, so the final query text is
                    // OrderBy followed by Where.
                    caml += "<Where>" + filter + "</Where>";
                }

                #endregion

                builder.query.Query = caml;
                if (this.trace)
                {
                    this.DebugLog += "<li>CAML=" + caml.Replace("<", "[").Replace(">", "]");
                }
                #endregion

                builder.pageUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                // The referrer keeps path and query with each & encoded as %26, so
                // "/p.aspx?a=1&b=2" becomes "/p.aspx?a=1%26b=2".
                builder.referrerUrl = HttpContext.Current.Request.Url.PathAndQuery.Replace("&", "%26");

                builder.showEditForm = this._ShowEditForm;

                // edit=1 in the query string forces the edit form on regardless of the property.
                if (HttpContext.Current.Request.QueryString["edit"] == "1")
                {
                    builder.showEditForm = true;
                }

                #region GetResults
                // The per-request result containers are reset before the rollup runs.
                builder.rowListNames = new ArrayList();

                builder.count = 0;

                // BuildRollup runs under SharePoint's elevated account, with the query and site
                // prepared above.
                SPSecurity.RunWithElevatedPrivileges(builder.BuildRollup);
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure while building the query or running the rollup ends up as one
                // ErrorLog line; the stack trace is added only when tracing.
                this.ErrorLog += "<br>Error: " + ex.Message;
                if (this.trace)
                {
                    this.DebugLog += "<li>" + ex.StackTrace;
                }
            }
            finally
            {
                // Only a site opened from taskSite is disposed; the context's site belongs to
                // SPContext and is left open.
                if (!string.IsNullOrEmpty(builder.taskSite) && builder.mySite != null)
                {
                    builder.mySite.Dispose();
                }
            }
        }

        #endregion
    }

    #endregion
}
