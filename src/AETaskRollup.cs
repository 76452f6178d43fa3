/*
 * Holds the web part's shared state and its configuration surface. Plain fields carry settings and
 * per-request flags that the rendering code reads across the partial class. The constructor seeds
 * the install date, and a custom editor part and a "Field" connection consumer feed in
 * configuration and a filter value. The grid's postback handlers do no querying themselves: they
 * only set flags such as filterSubmitted, exportClicked and reloadClicked, or store sort and page
 * state for later stages. The personalizable properties are stored through the SharePoint web part
 * personalization model.
 */
using System;
using System.Collections;
using System.Data;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;


namespace AETaskRollupWebpart
{
    public partial class AETaskRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Random number drawn once per instance at construction, giving each instance its own
        /// value; it is not guaranteed unique across instances.
        /// </summary>
        protected int wpInstance = (new Random()).Next();

        /// <summary>
        /// Created with the part; the row handler reads its AllowGrouping to decide whether cells
        /// are shifted by one.
        /// </summary>
        protected MyListSPGridView Grid = new MyListSPGridView();
        // defineable output constants
        
        protected bool trace = false;
        protected bool SP2010 = false;
        
        /// <summary>
        /// Index-aligned with headers and formats: the row handler reads formats[i] for columns[i],
        /// so formats must be at least as long as columns.
        /// </summary>
        protected string[] columns;
        // array holding the internal names of the columns to be selected from the list
        
        protected string[] headers;
        // array holding the column header (display name)
        
        protected string[] formats;
        /// <summary>
        /// Parallel arrays of status names and icon file names; the row handler compares only the
        /// first eight status entries and takes the icon at the matching index.
        /// </summary>
        protected string[] stati;
        /// <summary>
        /// Used in place of stati for matching when MuiEnabled is set.
        /// </summary>
        protected string[] defaultstati;
        protected string[] statusIcons;
        protected string[] statusColors;
        
        protected bool sortByListId = false;
        protected bool sortByWebId = false;
        
        protected bool useCustomColumns = false;
        /// <summary>
        /// Values of 15 or more send icon URLs to the /_layouts/15 images folder.
        /// </summary>
        protected int SPVersion = 0;
        protected bool MuiEnabled = false;

        protected string[] sFilter;
        protected string[] sPreset;
        protected string[] sCompar;
        protected string[] sOperat;
        protected bool wpEditing = false;
        /// <summary>
        /// Taken from the server clock when the instance is built; the row handler compares due
        /// dates against it for red coloring and relative text.
        /// </summary>
        protected System.DateTime siteNow = System.DateTime.Now;
        /// <summary>
        /// Starts at a fixed 1900-01-01 value until set elsewhere.
        /// </summary>
        protected System.DateTime utcDate = new DateTime(1900, 1, 1);
        protected bool notCompletedPreset = false;
        protected bool suppressGV = false;
        protected bool filterSubmitted = false;
        protected bool isDisabled = false;
        
        protected bool popup = false;
        /// <summary>
        /// Set only by Export_Click; while true, priority and status stay as text instead of icons.
        /// </summary>
        protected bool exportClicked = false;
        protected bool useDialogUrl = false;
        
        /// <summary>
        /// Per-request flags, all false until a handler or setup code sets them.
        /// </summary>
        protected bool noResults = false;
        protected bool reloadClicked = false; 
        protected bool exportAllRows = false;
        protected bool fulltrace = false;
        protected int SPBuild = 0;
        protected bool hasAssignedToCombo = false;
        
        protected int collapseCount = 0;
        protected bool showStatusIcons = false;
        protected bool showPriorityIcons = false;
        protected bool kpiMode = false;
        protected bool openInNewTab = false;
        protected bool isTile = false;
        protected bool isSPFx = false;
        protected int Licensed = 0;
        
        protected bool showPercentBar = false;

        /// <summary>
        /// Kept so the part holds a reference to the connected provider after the connection is
        /// made.
        /// </summary>
        private IWebPartField myProvider;




        /// <summary>
        /// View state must stay enabled because gv_Sorting and gv_PageIndexChanging keep the sort
        /// expression and direction there between postbacks.
        /// </summary>
        public AETaskRollup() 
        {
            this.EnableViewState = true;

            // get installation date
            AuthData auth = new AuthData();
            System.DateTime d = auth.InstallDate;
            // The install date read from AuthData becomes the InstallDate property.
            this.InstallDate = (d == null) ? System.DateTime.Now : d;

        }

        // define the custom web part editor
        public override EditorPartCollection CreateEditorParts()
        {
            // Supplies one custom editor whose ID derives from this part's ID, so two parts on a
            // page get distinct editor IDs.
            ArrayList eps = new ArrayList();
            MyEditor ep = new MyEditor();
            ep.ID = this.ID + "_editorPart";
            eps.Add(ep);

            return new EditorPartCollection(eps);

        }

        /// <summary>
        /// A null field value is ignored, so the previous myField stays; a value that is not a
        /// string throws on the cast.
        /// </summary>
        private void ReceiveField(Object objField)
        {
            if (objField != null)
            {
                myField = (string)objField;
            }
        }

        // Create the connection endpoint for 'Field' 
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {

            // Stores the provider, then asks it for its value asynchronously through ReceiveField.
            myProvider = provider;

            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }




        /// <summary>
        /// Records the click only; the export itself runs later in the request and reads
        /// exportClicked.
        /// </summary>
        protected void Export_Click(Object sender, EventArgs e)
        {
            if (trace)
            {
                DebugLog += "<li>Export clicked";
            }
            exportClicked = true;
        }


        /// <summary>
        /// Clicking the current sort column flips its direction, while a new column starts
        /// ascending. For example, Title, Title and then DueDate give asc, desc and then asc. The
        /// result goes both to ViewState, for later postbacks, and to sortExp and sortDir, for this
        /// request. Any exception is logged to ErrorLog.
        /// </summary>
        protected void gv_Sorting(object sender, GridViewSortEventArgs e)
        {
            if (trace)
            {
                DebugLog += "<li>GV Sorting: " + e.SortExpression;
            }
            // Marks the request as user-driven, as the filter button does, so later stages treat
            // it like a submitted filter.
            filterSubmitted = true;

            try
            {
                string prevSortExpression = "";
                if (this.ViewState["SortExpression"] != null)
                {
                    prevSortExpression = this.ViewState["SortExpression"].ToString();
                }

                // With no stored direction, a repeated click on the same column counts as
                // previously ascending and flips to descending.
                string prevSortDirection = "asc";
                if (this.ViewState["SortDirection"] != null)
                {
                    prevSortDirection = this.ViewState["SortDirection"].ToString();
                }

                string sortDirection = "asc";
                if (e.SortExpression == prevSortExpression)
                {
                    if (prevSortDirection == "asc")
                    {
                        sortDirection = "desc";
                    }
                    else 
                    {
                        sortDirection = "asc";
                    }                 
                } 

                if (trace)
                {
                    DebugLog += "/" + sortDirection;
                }


                this.ViewState["SortExpression"] = e.SortExpression;
                this.ViewState["SortDirection"] = sortDirection;         
                
                // Set the global variables for sorting
                sortExp = e.SortExpression;
                sortDir = sortDirection;

            }
            catch (Exception ex)
            {
                ErrorLog += "<br>Sort Error: " + ex.Message;
            }           
        }




        /// <summary>
        /// Paging also sets filterSubmitted; the page size is reapplied from nbrTaskItems.
        /// </summary>
        protected void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            if (trace)
            {
                DebugLog += "<li>PageIndexChanging=" + e.NewPageIndex;
            }
            filterSubmitted = true;

            // compute new page
            Grid.PageIndex = e.NewPageIndex;
            Grid.PageSize = nbrTaskItems;

            // Restores the stored sort so the new page keeps the order chosen earlier; with no
            // stored sort, sortExp and sortDir are left as they are.
            if (this.ViewState["SortDirection"] != null && this.ViewState["SortExpression"] != null)
            {
                sortExp = (string)this.ViewState["SortExpression"];
                sortDir = (string)this.ViewState["SortDirection"];
                if (trace)
                {
                    DebugLog += "<li>Pager Sort Expression=" + sortExp + "/" + sortDir;
                }
            }
        }


        /// <summary>
        /// Records the click only; the filtering itself happens later in the request.
        /// </summary>
        protected void FilterButton_Click(Object sender, EventArgs e)
        {
            if (trace)
            {
                DebugLog += "<li><b>FilterButtonClicked</b>";
            }
            filterSubmitted = true;

        }

        /// <summary>
        /// Records the click only; later stages read reloadClicked.
        /// </summary>
        protected void ReloadButton_Click(Object sender, EventArgs e)
        {
            if (trace)
            {
                DebugLog += "<li><b>ReloadButtonClicked</b>";
            }
            reloadClicked = true;

        }

        #region **** webpart stuff ****

        //
        // this section contains the webpart properties (which are displayed
        // and stored by the SharePoint webpart management model)
        //
        #region Local variables storing the properties

        // Storage of local variables containing the webpart property attribures. 


        /////////////////////////////////   basic presentation options


        /// <summary>
        /// List fields (separated by semicolons) to be displayed
        /// </summary>
        [WebDescription("Enter the Sharepoint List fields (separated by semicolons) to be displayed")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Field Template")]
        public string Template
        {
            // Semicolon-separated internal field names.
            get { return _Template; }
            set { _Template = value; }
        }


        protected int _NbrItems = 250;

        /// <summary>
        /// Number of Tasks to be displayed
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Nbr. of Tasks")]
        [WebDescription("Enter the total number of tasks to be displayed (0=show all tasks)")]
        public int NbrItems
        {
            // The description gives 0 as the value meaning all tasks; the default is 250.
            get { return _NbrItems; }
            set { _NbrItems = value; }
        }

        /// <summary>
        /// the column name (Task List Column) or Field Type (other List Types) used for
        /// displaying the entries in a specific sort order
        /// </summary>
        [WebDisplayName("Sort By")]
        [WebBrowsable(true)]
        [WebDescription("enter the desired Sort column names (separated by semicolons)")]
        [Personalizable]
        public string SortBy
        {
            // Semicolon-separated sort column names.
            get { return _SortBy; }
            set { _SortBy = value; }
        }


        /// <summary>
        /// the name of the column used for grouping the entries
        /// </summary>
        [WebDescription("Enter the name of the List column to be used for grouping")]
        [WebDisplayName("Group By")]
        [Personalizable]
        [WebBrowsable(true)]
        public string GroupBy
        {
            // The row handler compares the grouping column with "Site" to decide whether to link
            // the Site cell.
            get { return _GroupBy; }
            set { _GroupBy = value; }
        }


        /// <summary>
        /// Optional Column Names for searchable entries (Search Filter)
        /// </summary>
        [WebDisplayName("Search Filter(s)")]
        [WebDescription("Enter the column name(s) for interactive searching")]
        [WebBrowsable(true)]
        [Personalizable]
        public string SearchFilter
        {
            get { return _SearchFilter; }
            set { _SearchFilter = value; }
        }


        /// <summary>
        /// Optional filter expression (for selecting a subset of entries to be displayed)
        /// </summary>
        [WebDisplayName("Property Filter")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Enter the optional Property Filter expression for filtering")]
        public string PropertyFilter
        {
            get { return _PropertyFilter; }
            set { _PropertyFilter = value; }
        }

        /// <summary>
        /// Optional Highlight filter
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("Highlight Filter")]
        [Personalizable]
        [WebDescription("Enter the optional Filter expression for highlighting specific rows")]
        public string HighlightFilter
        {
            // When non-empty, the row handler's Site link reads its URL from one cell earlier.
            get { return _HighlightFilter; }
            set { _HighlightFilter = value; }
        }


        /// <summary>
        /// if true, display the 'Status' KPI tiles instead of a list
        /// </summary>
        protected bool _KPIMode = false;
        [WebDescription("either display a list or the 'Status' KPI tiles")]
        [WebDisplayName("Display 'Status' KPI Tiles")]
        [Personalizable]
        [WebBrowsable(true)]
        public bool KPIMode
        {
            // Backs the kpiMode setting: Status KPI tiles instead of the list.
            get { return _KPIMode; }
            set { _KPIMode = value; }
        }


        protected bool _ShowPercentBar = false;
        [WebDescription("either display the % Complete column as a colored bar or a number")]
        [Personalizable]
        [WebDisplayName("Show %Complete as color bar")]
        [WebBrowsable(true)]
        public bool ShowPercentBar
        {
            // Read by the row handler through showPercentBar; when off, PercentComplete is
            // right-aligned as a number.
            get { return _ShowPercentBar; }
            set { _ShowPercentBar = value; }
        }


        /// <summary>
        /// if true, show Priority as priority icon, else as text
        /// </summary>
        protected bool _ShowPriorityIcons = false;
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Show Priority as an icon")]
        [WebDescription("either display the Task Priority as text or as an icon")]
        public bool ShowPriorityIcons
        {
            // Icons are also suppressed during export regardless of this setting.
            get { return _ShowPriorityIcons; }
            set { _ShowPriorityIcons = value; }
        }


        /// <summary>
        /// if true, show Status as status icon, else as text
        /// </summary>
        protected bool _ShowStatusIcons = false;
        [WebDescription("either display the Task Status as text or as an icon")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Show Status as an icon")]
        public bool ShowStatusIcons
        {
            // Icons are also suppressed during export regardless of this setting.
            get { return _ShowStatusIcons; }
            set { _ShowStatusIcons = value; }
        }


        /////////////////////////////////// options 

        /// <summary>
        /// if true, show a standard SPGridView header (with column titles), else show title as plain text
        /// </summary>
        [WebDisplayName("Show Column Headers")]
        [WebDescription("Turn column headers (column titles) on or off")]
        [WebBrowsable(true)]
        [Personalizable]
        public bool ShowHeader
        {
            get { return _ShowHeader; }
            set { _ShowHeader = value; }
        }


        /// <summary>
        /// Show Pager control at the bottom of the table (if true)
        /// </summary>
        [Personalizable]
        [WebDescription("Show or hide the Pager control at the bottom")]
        [WebBrowsable(true)]
        [WebDisplayName("Show Pager")]
        public bool ShowPager
        {
            get { return _ShowPager; }
            set { _ShowPager = value; }
        }


        protected bool _CollapseGroups = false;
        /// <summary>
        /// if true, groupings are shown collapsed (only the header row is displayed)
        /// </summary>
        [WebDisplayName("Show Groups collapsed")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Show Groups collapsed when opening the page")]
        public bool CollapseGroups
        {
            // When true, groups start collapsed, showing only their header rows.
            get { return _CollapseGroups; }
            set { _CollapseGroups = value; }
        }


        protected bool _ShowEditForm = false;
        /// <summary>
        /// if true, clicking on a Task title directly gets to the Task List Edit Form, else
        /// it goes to the DetailView (Display) Form.
        /// </summary>
        [WebDisplayName("Show Edit Form")]
        [WebDescription("directly display the Edit Form instead of the Detail View form when clicking on a task")]
        [WebBrowsable(true)]
        [Personalizable]
        public bool ShowEditForm
        {
            get { return _ShowEditForm; }
            set { _ShowEditForm = value; }
        }

        /// <summary>
        /// if true, offer an Export button to save the Task Table data in Excel or CSV format
        /// </summary>
        protected bool _ExportEnabled = false;
        [Personalizable]
        [WebDescription("Show/hide the Excel/CSV Export button")]
        [WebBrowsable(true)]
        [WebDisplayName("Export to CSV")]
        public bool ExportEnabled
        {
            // Shows the Excel/CSV export button, whose click is handled by Export_Click.
            get { return _ExportEnabled; }
            set { _ExportEnabled = value; }
        }

        protected bool _PrintButton = true;
        [WebBrowsable(true)]
        [WebDescription("display or hide the 'Print Tasks' link")]
        [Personalizable]
        [WebDisplayName("Show 'Print' Button")]
        public bool PrintButton
        {
            // Defaults to true, unlike most option flags here.
            get { return _PrintButton; }
            set { _PrintButton = value; }
        }



        /////////////////////////////////////// list type values
        protected ListTypes _ListType = ListTypes.Tasks;
        /// <summary>
        /// Selects which kind of list is rolled up; the default is Tasks.
        /// </summary>
        [Personalizable]
        [WebDisplayName("List Type")]
        [WebDescription("select the type of the Task list")]
        [WebBrowsable(true)]
        public ListTypes ListType
        {
            // Defaults to Tasks.
            get { return _ListType; }
            set { _ListType = value; }
        }


        [Personalizable]
        [WebDescription("Enter the lists to be included (leave empty to include all lists)")]
        [WebBrowsable(true)]
        [WebDisplayName("Lists to be included")]
        public string IncludeLists
        {
            // An empty value includes all lists.
            get { return _IncludeLists; }
            set { _IncludeLists = value; }
        }


        [WebBrowsable(true)]
        [WebDescription("optionally enter the name of the site collection if the blogs are to be rolled-up in another site collection")]
        [Personalizable]
        [WebDisplayName("Site Collection Name")]
        public string SiteName
        {
            // Names another site collection to roll up from; leave empty for the current one.
            get { return _SiteName; }
            set { _SiteName = value; }
        }


        /// <summary>
        /// Do not search the main site, only included in subsites
        /// </summary>
        [WebBrowsable(true)]
        [WebDescription("Roll up only document libraries defined in a subsite of the current site")]
        [WebDisplayName("Search Subsites only")]
        [Personalizable]
        public bool SubsitesOnly
        {
            // When true, lists in the current site itself are skipped and only subsites are
            // searched.
            get { return _SubsitesOnly; }
            set { _SubsitesOnly = value; }
        }


        /////////////////////////   cosmetic one and two

        /// <summary>
        /// color value (in hex cupplet or html color code) of alternating (even) table rows
        /// </summary>
        [Personalizable]
        [WebDescription("Enter the color of alternating rows in the form of #RRGGBB or an HTML color name (leave field empty to use default color)")]
        [WebBrowsable(true)]
        [WebDisplayName("Alternating Row Color")]
        public string AlternateRowColor
        {
            // Takes #RRGGBB or an HTML color name; empty keeps the default color.
            get { return _AlternateRowColor; }
            set { _AlternateRowColor = value; }
        }
        
        [WebBrowsable(true)]
        [WebDescription("Enter the optional footer text")]
        [WebDisplayName("Footer Text")]
        [Personalizable]
        public string Footer
        {
            get { return _Footer; }
            set { _Footer = value; }
        }


        protected int _CacheDuration = 5;
        /// <summary>
        /// time (in minutes) to cache the data source query resultset
        /// </summary>
        [WebDescription("Enter the cache retention time in minutes")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Cache Retention Time")]
        public int CacheDuration
        {
            // Minutes to keep the query result set cached; the default is 5.
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }


        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter the optional web part options as needed")]
        public string Options
        {
            // Free-form options string, parsed by code elsewhere in the class.
            get { return _Options; }
            set { _Options = value; }
        }
        

        [WebDescription("Enter your Product License Key")]
        [WebDisplayName("License Key")]
        [Personalizable]
        [WebBrowsable(true)]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }


        protected System.DateTime _InstallDate = new System.DateTime(1900, 1, 1);
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        [Personalizable]
        public System.DateTime InstallDate
        {
            // Personalizable but hidden from the tool pane, so it is stored with the part without
            // being offered for editing; the constructor overwrites it from AuthData.
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        #endregion       

        #endregion

    }
}
