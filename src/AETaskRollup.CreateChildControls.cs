/*
 * Builds the web part's per-request settings and child controls for a task rollup. It merges
 * stored properties, tile-mode query string values and a pipe-separated option string into
 * instance fields. It then splits the column template into parallel column, header and format
 * arrays. When a search filter is set, it adds a row of labels, text boxes, drop-down lists and
 * buttons, keeping each filter's name, preset, comparison and AND/OR operator in arrays indexed by
 * filter position. The grid is created only when output is not suppressed, and status icon and
 * localized status name tables are filled last.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using Microsoft.SharePoint.Utilities;

namespace AETaskRollupWebpart
{
  public partial class AETaskRollup : WebPart
  {
    protected override void CreateChildControls()
    {
      // Either the AEdisabled=1 query value or a title ending in "/disabled" turns the part off.
      // The early return skips the base call, so no child controls and no settings below are
      // created for this request.
      isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled");
      if (isDisabled)
        return;

      base.CreateChildControls();

      // The counter goes up once for each part that gets past the disabled check. The modulo keeps
      // the suffix below 1000: a count of 1234 gives instance 234 and the print container id
      // AETRgrid234.
      AETaskRollupInstanceCounter++;
      wpInstance = AETaskRollupInstanceCounter % 1000;
      printContainer = "AETRgrid" + wpInstance;
      // This is only the starting value. A trace option parsed below overrides it, and fulltrace
      // forces it on.
      trace = Page.Request.QueryString["aetrace"] == "1";
      // Tile mode is chosen by the mere presence of the wp query key, whatever its value. The SPFx
      // flag needs a non-empty ifr value.
      isTile = HttpContext.Current.Request.QueryString["wp"] != null;
      isSPFx = !String.IsNullOrEmpty(Page.Request.QueryString["ifr"]);
      ifr = HttpContext.Current.Request.QueryString["ifr"];

      // Stored properties are copied into working fields first, so tile mode and the option string
      // can override them without changing the saved property values.
      nbrTaskItems = _NbrItems;
      showStatusIcons = _ShowStatusIcons;
      kpiMode = _KPIMode;
      footer = _Footer;
      String options = _Options;
      showPriorityIcons = _ShowPriorityIcons;

      // tile mode takes its settings from the query string
      if (isTile)
      {
        if (HttpContext.Current.Request.QueryString["options"] != null)
          options = HttpContext.Current.Request.QueryString["options"];
        // Tile mode resets the page size to 10 and turns both icon kinds on. The max, kpi and
        // footer query values then override these defaults when present.
        nbrTaskItems = 10;
        if (HttpContext.Current.Request.QueryString["max"] != null)
          nbrTaskItems = int.Parse(HttpContext.Current.Request.QueryString["max"]);
        showStatusIcons = true;
        showPriorityIcons = true;
        if (HttpContext.Current.Request.QueryString["kpi"] != null)
          kpiMode = HttpContext.Current.Request.QueryString["kpi"] == "1";
        if (HttpContext.Current.Request.QueryString["footer"] != null)
          footer = HttpContext.Current.Request.QueryString["footer"];
        // A footer of "none" is turned into an empty footer, so a query string can clear it.
        if (footer == "none")
          footer = "";
      }

      // Values from web.config are read before the options are parsed, so the rowlimit and
      // listlimit options win over them when present.
      rowLimit = ConfigurationSettings.AppSettings["AETR_RowLimit"];
      maxListLimit = ConfigurationSettings.AppSettings["AETR_MaxListLimit"];

      String wpClass = "";
      // All 19 slots get a colour; slots 5 to 18 default to silver. The kpicolors option
      // overwrites slots from index 0 in the order given.
      statusColors = new String[19];
      statusColors[0] = "orange";
      statusColors[1] = "#4cabe0";
      statusColors[2] = "#8b3";
      statusColors[3] = "silver";
      statusColors[4] = "#789";
      for (int c = 5; c < 19; c++)
        statusColors[c] = "silver";

      // parse the option list: key=value|key=value|...
      foreach (String option in options.Split('|'))
      {
        // An entry without '=' (or one starting with '=') keeps the whole text as key with an
        // empty value. Keys are matched case-insensitively, but values keep their case.
        String key = option;
        String value = "";
        int pos = key.IndexOf("=");
        if (pos > 0)
        {
          value = key.Substring(pos + 1);
          key = key.Substring(0, pos);
        }

        switch (key.ToLower())
        {
          case "rowlimit":
            rowLimit = value;
            break;
          case "highlight":
            {
              // Highlight is split at the first colon after position 0. For example "bold:Overdue"
              // gives style "bold" and value "Overdue"; with no colon the whole value is the
              // style.
              highlightStyle = value;
              int colon = highlightStyle.IndexOf(":");
              if (colon > 0)
              {
                highlightValue = highlightStyle.Substring(colon + 1);
                highlightStyle = highlightStyle.Substring(0, colon);
              }
            }
            break;
          case "css":
            cssStyle = value;
            break;
          case "showall":
            showAll = value == "1";
            break;
          case "suppresserrors":
            suppressErrors = value == "1";
            break;
          case "popup":
            popup = value == "1";
            break;
          case "groupcount":
            // Group counts stay on for any value except "0", while most other flags here need
            // exactly "1".
            displayGroupCount = value != "0";
            break;
          case "addnewitem":
            addNewItem = value;
            break;
          case "addnewitemtooltip":
            addNewItemTooltip = value;
            break;
          case "csvseparator":
            csvSep = value;
            break;
          case "iconsize":
            // Stores a ready-made attribute fragment; for example iconsize=16 becomes " width=16".
            iconSize = " width=" + value;
            break;
          case "featureicons":
            useFeatureIcons = value != "0";
            break;
          case "sum":
            totalColumns = value;
            break;
          case "usedialogurl":
            useDialogUrl = value == "1";
            break;
          case "reloadbutton":
            reloadButton = value;
            break;
          case "wpclass":
            wpClass = value;
            break;
          case "listlimit":
            maxListLimit = value;
            break;
          case "header":
            wpHeader = value;
            break;
          case "exportallrows":
            exportAllRows = value == "1";
            break;
          case "itemsperlist":
            // int.Parse is used on the raw text here, for kpitiles and for defaultkpifilter.
            nbrItemsPerList = int.Parse(value);
            break;
          case "percentbarcolor":
            percentBarColor = value;
            break;
          case "kpitiles":
            nbrKPITiles = int.Parse(value);
            break;
          case "kpicolors":
            {
              // Comma-separated colours replace statusColors in order. For example "red,blue" sets
              // slots 0 and 1 and leaves the rest as initialised above.
              String[] colors = value.Split(',');
              for (int c = 0; c < colors.Length; c++)
                statusColors[c] = colors[c];
            }
            break;
          case "printbutton":
            printButtonLabel = value;
            break;
          case "kpifilters":
            kpiFilters = value;
            break;
          case "defaultkpifilter":
            kpiFilterSelected = int.Parse(value);
            break;
          case "status":
            statusField = value;
            break;
          case "subheader":
            subHeader = value;
            break;
          case "checkaccess":
            checkAccess = value == "1";
            break;
          case "expand":
            expandLocale = value;
            break;
          case "dialog":
            // A single value picks the link target: 1 opens in a dialog, 2 in a new tab, and
            // anything else clears both flags.
            openInDialog = value == "1";
            openInNewTab = value == "2";
            break;
          case "hidegroupby":
            hideGroupBy = value == "1";
            break;
          case "trace":
            trace = value == "1";
            // Value 1 enables trace and value 2 enables full trace plus trace. Any other value
            // turns tracing off, even when aetrace=1 was in the query string.
            fulltrace = value == "2";
            if (fulltrace)
              trace = true;
            break;
        }

        // Every entry is logged, including unknown keys, with key and value HTML-encoded before
        // going into the debug markup.
        DebugLog += "<li>Option " + SPHttpUtility.HtmlEncode(key) + "=" + SPHttpUtility.HtmlEncode(value);
      }

      // The farm build's major version picks the layouts image folder below: 15 and later use the
      // versioned /_layouts/15/images/ path.
      SPVersion = SPFarm.Local.BuildVersion.Major;
      SPBuild = SPFarm.Local.BuildVersion.Build;
      if (trace)
        DebugLog += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;

      if (SPVersion >= 15)
        imagePath = "/_layouts/15/images/";
      else
        imagePath = "/_layouts/images/";

      showPercentBar = _ShowPercentBar;
      if (isTile)
        showPercentBar = true;

      if (!String.IsNullOrEmpty(wpClass))
        CssClass = wpClass;
      else
        CssClass = "AETR";

      // siteNow is today's date at midnight in the site's regional time zone. utcDate is that same
      // midnight converted to UTC.
      siteNow = SPUtility.GetServerNow(SPContext.Current.Web).Date;
      utcDate = SPContext.Current.Web.RegionalSettings.TimeZone.LocalTimeToUTC(siteNow);
      if (trace)
      {
        DebugLog += "<li>Site Date=" + SPUtility.GetServerNow(SPContext.Current.Web);
        DebugLog += "<li>UTC Date=" + utcDate;
      }

      // On a first GET the grid is not built unless showall=1. Any postback, such as a search
      // button click, allows it.
      suppressGV = !showAll && !Page.IsPostBack;
      if (trace)
        DebugLog += "<li>Suppress Output=" + suppressGV + "<li>Postback=" + Page.IsPostBack;

      // KPI tile selection
      if (Page.IsPostBack && kpiMode)
      {
        if (trace)
          DebugLog += "<li>KPI postback:<br>Viewstate=" + ViewState["aetrkpi"];
        // A KPI tile click posts back with an event argument of the form AETRKPI_n.
        if (!String.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"]))
        {
          String eventArg = HttpContext.Current.Request["__EVENTARGUMENT"];
          if (trace)
            DebugLog += "<br>eventarg=" + SPHttpUtility.HtmlEncode(eventArg);
          if (eventArg.StartsWith("AETRKPI_"))
          {
            // Skips the 8-character prefix; "AETRKPI_3" yields "3". That index becomes the
            // selected filter and is kept in ViewState, so later postbacks without this argument
            // keep the same tile.
            String kpiIndex = eventArg.Substring(8);
            if (trace)
              DebugLog += ".." + SPHttpUtility.HtmlEncode(kpiIndex);
            kpiFilterSelected = int.Parse(kpiIndex);
            ViewState["aetrkpi"] = kpiIndex;
          }
        }
        else if (ViewState["aetrkpi"] != null)
        {
          try
          {
            // With no event argument, the index saved by an earlier tile click is restored. A
            // parse failure here is recorded in ErrorLog rather than stopping control creation.
            kpiFilterSelected = int.Parse(ViewState["aetrkpi"].ToString());
          }
          catch (Exception ex)
          {
            ErrorLog += "<br>ViewState Error: " + ex.Message;
            if (trace)
              DebugLog += "<li>" + ex.StackTrace;
          }
        }
      }

      template = _Template;
      // The query string can replace the template only in tile mode, whereas the groupby query
      // value below applies in every mode.
      if (isTile && HttpContext.Current.Request.QueryString["template"] != null)
        template = HttpContext.Current.Request.QueryString["template"];

      groupBy = _GroupBy;
      if (HttpContext.Current.Request.QueryString["groupby"] != null)
        groupBy = HttpContext.Current.Request.QueryString["groupby"];

      if (!String.IsNullOrEmpty(template))
      {
        // Hidden columns are appended, marked with '!': site URL when grouping by Site, and row id
        // when a highlight filter is set. The AddNewItem column is appended even when the template
        // is empty.
        if (groupBy == "Site" || groupBy.StartsWith("Site|"))
          template += ";!ParentWebUrl";
        if (!String.IsNullOrEmpty(_HighlightFilter))
          template += ";!RowID";
      }
      if (!String.IsNullOrEmpty(addNewItem))
        template += ";AddNewItem|";

      // Three copies of the same split are reduced differently per entry. For example
      // "Title|Task/d" ends as column "Title", header "Task" and format "/d"; the format keeps its
      // leading slash.
      columns = template.Split(';');
      headers = template.Split(';');
      formats = template.Split(';');
      for (int v = 0; v < columns.Length; v++)
      {
        // A leading '=' on the first entry only marks the template as custom columns and is
        // removed from all three arrays.
        if (v == 0 && columns[0].StartsWith("="))
        {
          columns[0] = columns[0].Substring(1);
          headers[0] = headers[0].Substring(1);
          formats[0] = formats[0].Substring(1);
          useCustomColumns = true;
        }
        // The format part is cut at the first '/' before the '|' split. This is why the header
        // text cannot contain a slash.
        if (columns[v].Contains("/"))
        {
          int slash = columns[v].IndexOf("/");
          columns[v] = columns[v].Substring(0, slash);
          headers[v] = headers[v].Substring(0, slash);
          formats[v] = formats[v].Substring(slash);
        }
        if (columns[v].Contains("|"))
        {
          int bar = columns[v].IndexOf("|");
          headers[v] = columns[v].Substring(bar + 1);
          columns[v] = columns[v].Substring(0, bar);
          // For Issues lists the Body column is read from the Comment field instead, while its
          // header text is kept.
          if (_ListType == AETaskRollup.ListTypes.Issues && columns[v] == "Body")
            columns[v] = "Comment";
        }
        // Only the column name loses the '!' marker. A header with no '|' part still carries it.
        if (columns[v].StartsWith("!"))
          columns[v] = columns[v].TrimStart('!');
      }

      // search filter box
      searchFilter = _SearchFilter;
      if (HttpContext.Current.Request.QueryString["search"] != null)
        searchFilter = HttpContext.Current.Request.QueryString["search"];

      if (!String.IsNullOrEmpty(searchFilter))
      {
        String buttonCaption = "Search";
        String resetCaption = "";
        String boxStyle = "background-color:#f3f3f3;padding-left:2px;margin-top:5px;margin-bottom:4px;clear:both";
        if (!isTile)
          boxStyle += ";width:100%";

        // Suffixes are removed from the end in a fixed order: style first, then reset, then
        // button. Each one takes all text after its marker, so the full form must be
        // filters/button=X/reset=Y/style=Z.
        int stylePos = searchFilter.IndexOf("/style=");
        if (stylePos > 0)
        {
          boxStyle = searchFilter.Substring(stylePos + 7);
          searchFilter = searchFilter.Substring(0, stylePos);
        }
        if (searchFilter.Contains("/reset="))
        {
          int resetPos = searchFilter.IndexOf("/reset=");
          resetCaption = searchFilter.Substring(resetPos + 7);
          searchFilter = searchFilter.Substring(0, resetPos);
        }
        if (searchFilter.Contains("/button="))
        {
          int buttonPos = searchFilter.IndexOf("/button=");
          buttonCaption = searchFilter.Substring(buttonPos + 8);
          searchFilter = searchFilter.Substring(0, buttonPos);
        }

        Controls.Add(new LiteralControl("<p class=AETRsearchbox style='" + SPHttpUtility.HtmlEncode(boxStyle) + "'>"));

        // Four copies of the same split become parallel arrays by filter index: names, presets,
        // comparisons and AND/OR operators.
        sFilter = searchFilter.Split(';');
        sPreset = searchFilter.Split(';');
        sCompar = searchFilter.Split(';');
        sOperat = searchFilter.Split(';');

        for (int f = 0; f < sFilter.Length; f++)
        {
          Label label = new Label();
          label.ID = "AETRtboxlbl" + f;
          if (f > 0)
            label.Text = "&nbsp;&nbsp;";

          // Each entry is read as Caption|Name:width with an optional comparison suffix and
          // =preset. The caption is cut at the first '|', the width at the first ':', then the
          // comparison, then the preset.
          String filterName = sFilter[f];
          String preset = "";
          String caption = "";
          if (filterName.Contains("|"))
          {
            int bar = filterName.IndexOf("|");
            caption = filterName.Substring(0, bar);
            filterName = filterName.Substring(bar + 1);
          }

          String width = "";
          if (filterName.Contains(":"))
          {
            int colon = filterName.IndexOf(":");
            width = filterName.Substring(colon + 1);
            filterName = filterName.Substring(0, colon);
          }

          sCompar[f] = "=";
          String comparison = ":";
          // A trailing > or < sets the comparison, and the label shows it in place of ':'. For
          // example "Due>" gives name "Due", comparison ">" and label "Due >".
          if (filterName.EndsWith(">"))
          {
            sCompar[f] = ">";
            filterName = filterName.Substring(0, filterName.Length - 1);
            comparison = " >";
          }
          else if (filterName.EndsWith("<"))
          {
            sCompar[f] = "<";
            filterName = filterName.Substring(0, filterName.Length - 1);
            comparison = " <";
          }
          else if (filterName.EndsWith(">="))
          {
            sCompar[f] = ">=";
            filterName = filterName.Substring(0, filterName.Length - 2);
            comparison = " >=";
          }
          else if (filterName.EndsWith("<="))
          {
            sCompar[f] = "<=";
            filterName = filterName.Substring(0, filterName.Length - 2);
            comparison = " <=";
          }

          // The text after the first '=' is the preset value. Only the first placeholder kind
          // found in the order below is replaced.
          if (filterName.Contains("="))
          {
            int eq = filterName.IndexOf("=");
            preset = filterName.Substring(eq + 1);
            filterName = filterName.Substring(0, eq);

            if (preset.Contains("{uid}"))
            {
              // The login is reduced to its bare account name: "jo@corp" gives "jo", and
              // "i:0#.w|DOMAIN\jo" gives "jo" (the part after the last backslash).
              String userId = HttpContext.Current.User.Identity.Name;
              if (userId.Contains("@"))
              {
                userId = userId.Split('@')[0];
              }
              else
              {
                String[] nameParts = userId.Split('\\');
                userId = nameParts[nameParts.Length - 1];
              }
              if (trace)
                DebugLog += "<li>preset {uid}=" + SPHttpUtility.HtmlEncode(userId);
              if (!String.IsNullOrEmpty(userId))
                preset = preset.Replace("{uid}", userId);
            }
            else if (preset.Contains("{username}"))
            {
              // Failing to read the current user leaves the placeholder unreplaced. The error is
              // only logged when tracing is on.
              SPUser user = null;
              try
              {
                user = SPContext.Current.Web.CurrentUser;
                if (user != null)
                {
                  if (trace)
                    DebugLog += "<li>preset {username}=" + SPHttpUtility.HtmlEncode(user.Name) + "|" + SPHttpUtility.HtmlEncode(user.LoginName);
                  preset = preset.Replace("{username}", user.Name);
                }
              }
              catch (Exception ex)
              {
                if (trace)
                  ErrorLog += "<br>User Info Error: " + ex.Message;
              }
            }
            else if (preset.Contains("{today}"))
            {
              preset = preset.Replace("{today}", DateTime.Today.ToString("d", CultureInfo.InvariantCulture));
            }
            else if (preset.Contains("{today+"))
            {
              // Assumes the preset is exactly the token: "{today+3}" has length 9, so Substring(7,
              // 1) yields "3". The date is then written in invariant short-date form.
              String days = preset.Substring(7, preset.Length - 8);
              if (trace)
                DebugLog += "<li>nbrDays=" + SPHttpUtility.HtmlEncode(days);
              int nbrDays = short.Parse(days);
              preset = DateTime.Today.AddDays(nbrDays).ToString("d", CultureInfo.InvariantCulture);
            }
            else if (preset.Contains("{today-"))
            {
              String days = preset.Substring(7, preset.Length - 8);
              if (trace)
                DebugLog += "<li>nbrDays=" + SPHttpUtility.HtmlEncode(days);
              int nbrDays = short.Parse(days);
              preset = DateTime.Today.AddDays(-nbrDays).ToString("d", CultureInfo.InvariantCulture);
            }
            else if (preset.Contains("{year}"))
            {
              preset = preset.Replace("{year}", DateTime.Today.Year.ToString());
            }
            else if (preset.Contains("{month}"))
            {
              preset = preset.Replace("{month}", DateTime.Today.Month.ToString());
            }
            else if (preset.Contains("{day}"))
            {
              preset = preset.Replace("{day}", DateTime.Today.Day.ToString());
            }
            else if (preset == "Not Completed")
            {
              // This preset is kept as text and also raises a flag for the filtering code.
              notCompletedPreset = true;
            }
          }
          else if (filterName.StartsWith("@") && HttpContext.Current.Request.QueryString[filterName.Substring(1)] != null)
          {
            preset = HttpContext.Current.Request.QueryString[filterName.Substring(1)];
          }

          sOperat[f] = "AND";
          // A leading '+' makes this filter OR-combined instead of AND, and is stripped before the
          // name is stored.
          if (filterName.StartsWith("+"))
          {
            filterName = filterName.Substring(1);
            sOperat[f] = "OR";
          }

          sFilter[f] = filterName;
          sPreset[f] = preset;

          // The label drops a leading '@' or '!' from the name, unless a caption was given. Both
          // parts are HTML-encoded.
          String labelText = filterName;
          if (filterName.StartsWith("@") || filterName.StartsWith("!"))
            labelText = labelText.Substring(1);
          if (!String.IsNullOrEmpty(caption))
            labelText = caption;
          label.Text = label.Text + SPHttpUtility.HtmlEncode(labelText) + SPHttpUtility.HtmlEncode(comparison) + "&nbsp;";
          label.EnableViewState = false;
          Controls.Add(label);

          // One value list is added per filter, so comboValues stays aligned with the filter index
          // f.
          comboValues.Add(new ArrayList());

          if (filterName.StartsWith("@"))
          {
            // Filters starting with '@' become drop-down lists whose selection persists through
            // ViewState. A preset is applied only on the first load, so a user's later choice is
            // not overwritten.
            combo[f] = new DropDownList();
            combo[f].ID = "AETR" + ID + "combo" + f;
            // Controls post back on change only when the button caption is empty, meaning
            // "/button=" was given with nothing after it.
            combo[f].AutoPostBack = String.IsNullOrEmpty(buttonCaption);
            if (width != "")
              combo[f].Width = int.Parse(width);
            combo[f].EnableViewState = true;
            if (preset != "" && !Page.IsPostBack)
            {
              combo[f].SelectedValue = preset;
              if (trace)
                DebugLog += "<li>Filter Preset=" + SPHttpUtility.HtmlEncode(preset);
            }
            Controls.Add(combo[f]);
            if (filterName == "@AssignedTo")
              hasAssignedToCombo = true;
          }
          else
          {
            // Text boxes keep their typed value on postback through posted form data, though
            // ViewState is off.
            tbox[f] = new TextBox();
            tbox[f].ID = "AETR" + ID + "tbox" + f;
            tbox[f].AutoPostBack = String.IsNullOrEmpty(buttonCaption);
            tbox[f].CssClass = "ms-input";
            tbox[f].Columns = 16;
            tbox[f].EnableViewState = false;
            if (preset != "" && !Page.IsPostBack)
            {
              tbox[f].Text = preset;
              if (trace)
                DebugLog += "<li>Filter Preset=" + SPHttpUtility.HtmlEncode(preset);
            }
            if (width != "")
              tbox[f].Width = int.Parse(width);
            // A query value matching the stored filter name sets the text on every request,
            // including postbacks, after the preset.
            if (HttpContext.Current.Request.QueryString[filterName] != null)
              tbox[f].Text = HttpContext.Current.Request.QueryString[filterName];
            Controls.Add(tbox[f]);
          }
        }

        if (!String.IsNullOrEmpty(buttonCaption))
        {
          Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
          Button filterButton = new Button();
          filterButton.ID = "AETRFilterButton";
          filterButton.Text = " " + buttonCaption + " ";
          filterButton.CssClass = "UserButton";
          filterButton.Click += new EventHandler(FilterButton_Click);
          Controls.Add(filterButton);
        }

        if (!String.IsNullOrEmpty(resetCaption))
        {
          // A "/norefresh" suffix on the reset caption is removed, and the flag passed to the
          // client-side resetAETRfilter becomes 0 instead of 1.
          int refresh = 1;
          if (resetCaption.EndsWith("/norefresh"))
          {
            resetCaption = resetCaption.Replace("/norefresh", "");
            refresh = 0;
          }
          if (trace)
            DebugLog += "<li>Search Filter Reset: WP Control ID=" + ID;
          Controls.Add(new LiteralControl("&nbsp;<input class=\"UserButton\" type=\"button\" onclick='resetAETRfilter(\"" + ID + "\"," + refresh + ")' value='" + SPHttpUtility.HtmlEncode(resetCaption) + "' />"));
          Page.ClientScript.RegisterClientScriptResource(GetType(), "AETaskRollupWebpart.reset.js");
        }

        if (!String.IsNullOrEmpty(reloadButton))
        {
          Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
          Button reload = new Button();
          reload.ID = "AETRReloadButton";
          reload.Text = " " + reloadButton + " ";
          reload.CssClass = "UserButton";
          reload.Click += new EventHandler(ReloadButton_Click);
          Controls.Add(reload);
        }

        Controls.Add(new LiteralControl("</p>"));
      }

      // columns to total in the footer
      if (!String.IsNullOrEmpty(totalColumns))
      {
        // Each sum column gets a name entry and a running total starting at 0, in two lists that
        // share indexes.
        foreach (String sumColumn in totalColumns.Split(';'))
        {
          ColSumNames.Add(sumColumn);
          ColSumValue.Add(0);
          if (trace)
            DebugLog += "<br>Sum Column=" + SPHttpUtility.HtmlEncode(sumColumn);
        }
      }

      if (!suppressGV)
      {
        try
        {
          Grid = new MyListSPGridView();
          Grid.EnableViewState = false;
          Grid.AutoGenerateColumns = false;
          Grid.AllowSorting = true;
          Grid.Sorting += new GridViewSortEventHandler(gv_Sorting);
          // Paging is set up only for a positive item count; zero or less shows all rows on one
          // page.
          if (nbrTaskItems > 0)
          {
            Grid.AllowPaging = true;
            Grid.PageSize = nbrTaskItems;
            Grid.PagerStyle.CssClass = "AETRpager";
            Grid.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
          }
          Grid.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);

          if (!String.IsNullOrEmpty(_AlternateRowColor))
          {
            // The first colour is for alternating rows; the optional second is for normal rows.
            // ColorTranslator accepts HTML names and #hex forms.
            String[] rowColors = _AlternateRowColor.Split(';');
            Grid.AlternatingRowStyle.BackColor = ColorTranslator.FromHtml(rowColors[0]);
            if (rowColors.Length > 1)
              Grid.RowStyle.BackColor = ColorTranslator.FromHtml(rowColors[1]);
          }
          if (!_ShowHeader)
            Grid.ShowHeader = false;
          if (!String.IsNullOrEmpty(totalColumns))
            Grid.ShowFooter = true;

          // The print wrapper div uses the per-instance printContainer id, so several parts on one
          // page get distinct print targets.
          if (_PrintButton)
            Controls.Add(new LiteralControl("<div id='" + printContainer + "'>"));
          Controls.Add(Grid);
          if (_PrintButton)
            Controls.Add(new LiteralControl("</div>"));

          if (_ShowPager)
            Grid.PagerTemplate = null;

          if (_ExportEnabled)
          {
            lbexport.ID = "ExportButton" + ID;
            lbexport.Text = "<img src='/_layouts/images/EXPTITEM.GIF' border=0 alt='export..' title='export..' style='vertical-align:bottom' /> Export..&nbsp;&nbsp;";
            lbexport.Click += new EventHandler(Export_Click);
            Controls.Add(lbexport);
          }
        }
        catch (Exception ex)
        {
          ErrorLog += "<br>GridView Create Error: " + ex.Message;
        }
      }

      // Icon slots match the stati slots below by index: 0 to 4 are task states, and 5 to 7 are
      // issue states.
      statusIcons = new String[8];
      statusIcons[0] = "none.gif";
      statusIcons[1] = "InProgress.gif";
      statusIcons[2] = "completed.gif";
      statusIcons[3] = "deferred.png";
      statusIcons[4] = "waiting.gif";
      statusIcons[5] = "InProgress.gif";
      statusIcons[6] = "completed.gif";
      statusIcons[7] = "closed.gif";

      int currentLocale = CultureInfo.CurrentUICulture.LCID;
      if (trace)
        DebugLog += "<li>Current Locale=" + currentLocale;
      int defaultLocale = (int)SPContext.Current.Web.Language;
      if (trace)
        DebugLog += "<li>Default Locale=" + defaultLocale;
      // MuiEnabled is true when the user's UI language differs from the web's default language.
      MuiEnabled = currentLocale != defaultLocale;

      uint uiLcid = (uint)CultureInfo.CurrentUICulture.LCID;
      stati = new String[8];
      // Status names come from the core resources in the current UI language, giving eight labels
      // in the same order as statusIcons.
      stati[0] = SPUtility.GetLocalizedString("$Resources:Tasks_NotStarted", "core", uiLcid);
      stati[1] = SPUtility.GetLocalizedString("$Resources:Tasks_InProgress", "core", uiLcid);
      stati[2] = SPUtility.GetLocalizedString("$Resources:Tasks_Completed", "core", uiLcid);
      stati[3] = SPUtility.GetLocalizedString("$Resources:Tasks_Deferred", "core", uiLcid);
      stati[4] = SPUtility.GetLocalizedString("$Resources:Tasks_Waiting", "core", uiLcid);
      stati[5] = SPUtility.GetLocalizedString("$Resources:Status_Active", "core", uiLcid);
      stati[6] = SPUtility.GetLocalizedString("$Resources:Status_Resolved", "core", uiLcid);
      stati[7] = SPUtility.GetLocalizedString("$Resources:Status_Closed", "core", uiLcid);

      if (MuiEnabled)
      {
        uint defaultLcid = (uint)defaultLocale;
        // The same eight names are built again in the site's default language, so both forms of
        // each status label are available.
        defaultstati = new String[8];
        defaultstati[0] = SPUtility.GetLocalizedString("$Resources:Tasks_NotStarted", "core", defaultLcid);
        defaultstati[1] = SPUtility.GetLocalizedString("$Resources:Tasks_InProgress", "core", defaultLcid);
        defaultstati[2] = SPUtility.GetLocalizedString("$Resources:Tasks_Completed", "core", defaultLcid);
        defaultstati[3] = SPUtility.GetLocalizedString("$Resources:Tasks_Deferred", "core", defaultLcid);
        defaultstati[4] = SPUtility.GetLocalizedString("$Resources:Tasks_Waiting", "core", defaultLcid);
        defaultstati[5] = SPUtility.GetLocalizedString("$Resources:Status_Active", "core", defaultLcid);
        defaultstati[6] = SPUtility.GetLocalizedString("$Resources:Status_Resolved", "core", defaultLcid);
        defaultstati[7] = SPUtility.GetLocalizedString("$Resources:Status_Closed", "core", defaultLcid);
        for (int s = 0; s < 8; s++)
        {
          if (trace)
            DebugLog += "<li>Resource= " + defaultstati[s];
        }
      }
    }
  }
}
