/*
 * Builds the data behind the task rollup grid: a cross-site query result becomes display-ready
 * HTML cells plus typed shadow columns, is cached under a per-part key, then sorted, filtered by
 * search controls, KPI tiles, property and highlight expressions, bound to the grid and optionally
 * streamed out as a delimited export. BuildRollup reads its settings from the owning web part
 * through GroupState.Rollup and writes its results back into it (Grid, ErrorLog, DebugLog, combo
 * lists, statusTotals, rowIDs, ColSumValue). It also uses builder fields such as mySite, query,
 * dt, dataView, rowListNames, includes, taskSite and count. Several early returns leave the grid
 * unbound.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Data;
using System.Security.Principal;
using System.Globalization;
using System.Collections;
using System.Configuration;

namespace AETaskRollupWebpart
{
 public partial class AETaskRollup : System.Web.UI.WebControls.WebParts.WebPart
 {
  private sealed partial class RollupBuilder
  {

#region
  /// <summary>
  /// Runs in one pass: decide cache use, rebuild or load the table, sort, build the search filter,
  /// decide whether to show the grid, create columns and grouping, apply KPI or property filters,
  /// mark highlighted rows, bind, and export if requested. Later steps rely on columns and values
  /// produced by earlier ones: filters reference the "2" shadow columns, and highlighting reads
  /// RowID. Because of that, the order of these steps cannot be changed freely.
  /// </summary>
  public void BuildRollup()
  {        
     // The builder has no settings of its own. Every option and every output goes through this web
     // part instance.
     AETaskRollup webPart = GroupState.Rollup;
     using (SPWeb rootWeb = mySite.OpenWeb())
     {
      // The cache key starts from the web part ID so that two parts on one page never share cached
      // rows. The next two lines narrow it further.
      string key = "AETR" + webPart.ID;
      // In tile mode, the tile query-string value is appended, so each tile selection gets its own
      // cache entry.
      if (webPart.isTile) key += HttpContext.Current.Request.QueryString["tile"];
      // With per-item access checks on, the result is trimmed for one user. Adding the user name
      // keeps another user from receiving that trimmed table from the cache.
      if (webPart.checkAccess) key += "|" + HttpContext.Current.User.Identity.Name;
      int cacheDuration = webPart._CacheDuration;
      // Precedence runs from lowest to highest: the web part setting, then the AETR_CacheDuration
      // app setting, then the "cache" query-string value. int.Parse throws on any non-numeric
      // value in the last two.
      string cConfig=ConfigurationSettings.AppSettings["AETR_CacheDuration"];
      if (!string.IsNullOrEmpty(cConfig)) cacheDuration = int.Parse(cConfig);
      bool refreshCache = false;
      // The query string "cache=0" both sets the duration to zero and marks a forced refresh. Any
      // other number only changes how long the rebuilt table is kept.
      if (HttpContext.Current.Request.QueryString["cache"] != null) 
      { cacheDuration = int.Parse(HttpContext.Current.Request.QueryString["cache"]); refreshCache = cacheDuration == 0;}
      if (webPart.trace) webPart.DebugLog += "<li>CacheDuration=" + cacheDuration;
      // The table is rebuilt when there is no cached copy, when caching is off, when a refresh was
      // forced or when the reload button was clicked. Otherwise the else branch reads the cached
      // copy.
      if (HttpContext.Current.Cache[key] == null || cacheDuration==0 ||refreshCache || webPart.reloadClicked)
      { 
       // The stale entry is dropped first, so a rebuild that returns early (for example on an
       // empty result) does not leave old data to be served later.
       if (HttpContext.Current.Cache[key] != null) HttpContext.Current.Cache.Remove(key);
       // GetSiteData runs the cross-site query against the opened root web and returns a
       // DataTable.
       dt = rootWeb.GetSiteData(query);

       // Shadow columns with a "2" suffix keep typed or plain values beside the originals. The
       // originals are overwritten with display text or HTML links, while sorting, filtering and
       // KPI expressions use the shadow columns so dates and numbers compare by value, not as
       // text.
       DataColumn column = new DataColumn();
       column.DataType = System.Type.GetType("System.DateTime");
       column.ColumnName = "Created2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.DateTime");
       column.ColumnName = "Modified2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.DateTime");
       column.ColumnName = "StartDate2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.DateTime");
       column.ColumnName = "DueDate2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.String");
       column.ColumnName = "Site";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.Int16");
       column.ColumnName = "PercentComplete2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.String");
       column.ColumnName = "ParentWebUrl";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.String");
       column.ColumnName = "Title2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.String");
       column.ColumnName = "ListId2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.String");
       column.ColumnName = "Site2";
       dt.Columns.Add(column);
       column = new DataColumn();
       column.DataType = System.Type.GetType("System.Int16");
       // RowID numbers each included row in loop order. The highlight filter later reads it back
       // to tell the grid which rows to mark.
       column.ColumnName = "RowID";
       dt.Columns.Add(column);
       // The AddNewItem column exists only when a new-item label or image is configured. The
       // column loop fills it only when it is present.
       if (!string.IsNullOrEmpty(webPart.addNewItem))
       {
        column = new DataColumn();
        column.DataType = System.Type.GetType("System.String");
        column.ColumnName = "AddNewItem";
        dt.Columns.Add(column);
       }
       // Each extra configured date column gets a DateTime shadow column. The Contains check skips
       // names that already exist, so duplicates in dateColumns, or a name such as "DueDate" whose
       // shadow was added above, do not make Columns.Add throw.
       for (int k = 0; k < webPart.dateColumns.Count; k++)
       {
        if (webPart.trace) webPart.DebugLog += "<li>adding Date Column:" + webPart.dateColumns[k];
        if (!dt.Columns.Contains(webPart.dateColumns[k]+"2"))
        {
        column = new DataColumn();
        column.DataType = System.Type.GetType("System.DateTime");
        column.ColumnName = webPart.dateColumns[k]+"2";
        dt.Columns.Add(column);
        }
       }

       if (webPart.trace) webPart.DebugLog += "<li>creating DataView:";
       // The view is built over the augmented table. Rows removed by the rules below are marked
       // with row.Delete().
       dataView = new DataView(dt);

       int rowId = 0;
       SPUser currentUser = null;
       // The current user is fetched only when access checks are on. It is used for the per-item
       // permission test further down.
       if (webPart.checkAccess) currentUser = SPContext.Current.Web.CurrentUser;

       // Splitting multi-user AssignedTo values into separate rows happens only when grouping by
       // AssignedTo and SPVersion is above 14. dtAdd starts as an empty clone with the same
       // schema, so copied rows can be merged back into the table.
       bool doExpand = (webPart.groupBy=="AssignedTo" && webPart.SPVersion>14);
       DataTable dtAdd=new DataTable();
       if (doExpand) dtAdd = dt.Clone();

       if (webPart.trace) webPart.DebugLog += "Nbr of rows=" + dataView.Count;
       // With no rows and a footer configured, the footer (with {n} replaced by 0) goes into
       // ErrorLog and the method returns. No grid columns are created, nothing is bound and
       // nothing is cached. With no footer, processing continues with the empty view.
       if (dataView.Count == 0 && !string.IsNullOrEmpty(webPart.footer))
       {
        string msg = webPart.footer;
            msg = msg.Replace("{n}", dataView.Count.ToString());
            webPart.ErrorLog += "<br>"+ msg;

         return;
       }

       foreach (DataRowView row in dataView)
       {
        // Each row's web is opened by its WebId and disposed in the finally block below, even when
        // a lookup throws.
        SPWeb myWeb = rootWeb.Site.OpenWeb(new Guid(row["WebId"].ToString()));
        {
         try
         {
          if (webPart.trace) webPart.DebugLog += "<li>getting List:" + row["ListId"].ToString();
          SPList myList = myWeb.Lists[new Guid(row["ListId"].ToString())]; 
          if (webPart.trace) webPart.DebugLog += myList.ParentWebUrl + "|" + myList.Title + "|" + myList.DefaultViewUrl;
          string parentUrl = myList.ParentWebUrl;
          bool skipList = false;
          int dupCount = 0;
          // rowListNames holds one entry per row already included, keyed by web URL plus list
          // title. Example with nbrItemsPerList = 3: after three included rows from "/proj/Tasks",
          // the fourth finds three matches, reaches the limit, and is deleted.
          for (int k = 0; k < rowListNames.Count; k++)
          {
           if (parentUrl + "/" + myList.Title == (string)rowListNames[k])
           {
            dupCount++;
            if (dupCount >= webPart.nbrItemsPerList)
            {
             if (webPart.trace) webPart.DebugLog += "<br>List duplicate found";
             skipList = true;
             row.Delete();
             break;
            }
           }
          }

          // With no include rules every row starts as included. With rules, a row is included only
          // if some rule below sets isInclude.
          bool isInclude = !hasIncludes;
          if (!skipList && hasIncludes)
          {
           string curSite = parentUrl + "/" + myList.Title;
           for (int k = 0; k < includes.Length; k++)
           {
           if (webPart.trace) webPart.DebugLog+="<br>checking Site:" + curSite + " - " + includes[k];

            // Rules are tried in order, and the first positive match includes the row and stops.
            // "abc*" includes lists whose "/url/title" path starts with "/abc", compared
            // case-insensitively.
            if (includes[k].EndsWith("*") && !includes[k].StartsWith("!"))
            {
             string site = "/"+includes[k].Replace("*", "").ToLower();
              if (curSite.ToLower().StartsWith(site))
              {
               isInclude = true; break;
              }
              else continue;
            }
            else if (includes[k].StartsWith("!"))
            {
             // "!abc*" excludes paths containing "abc", but only by moving on to the next rule. A
             // path that does not contain "abc" is included at once. So a row is excluded only
             // when no later rule includes it.
             if (includes[k].EndsWith("*"))
             {
             string site = includes[k].Replace("*", "").Substring(1).ToLower();
              if (curSite.ToLower().Contains(site))
              {
               webPart.DebugLog += " ..excluding Site";
               continue;
              }
              isInclude = true; break;
             }
             else if (parentUrl.ToLower() == "/" + includes[k].ToLower().Substring(1))
             {
              webPart.DebugLog += " ..excluding Site";
              continue;
             }
             else
             {
             isInclude = true;break;
             }
            }
            else if (includes[k].EndsWith("/"))
            {
             // A rule ending in "/" matches the web itself. For example, "sites/a/" includes every
             // list whose ParentWebUrl is "/sites/a".
             if (parentUrl.ToLower()+"/" == "/" + includes[k].ToLower())
             {
              if (webPart.trace) webPart.DebugLog += " ..including site"; isInclude = true; break;
             }
             else continue;
            }
            else if (includes[k].StartsWith("*"))
            {
             // "*Tasks" includes any list whose "/url/title" path ends with "Tasks", ignoring
             // case.
             if (!curSite.ToLower().EndsWith(includes[k].Substring(1).ToLower())) continue;
             else
             {
              if (webPart.trace) webPart.DebugLog += " ..including list"; isInclude = true;break;
             }
            }
            else if (curSite.ToLower() == "/" + includes[k].ToLower())
            {
             if (webPart.trace) webPart.DebugLog+=" ..including list";isInclude = true;break;
            }
           }
           // Rows that no rule accepted are deleted, but skipList stays false. The later steps
           // test isInclude as well, so these rows get no access check and no formatting.
           if (!isInclude) 
           {
           if (webPart.trace) webPart.DebugLog+=" ..skipping Site"; 
           row.Delete();
           }
          }

          if (!skipList)
          {
           // The permission test loads the list item by ID and checks ViewListItems for the
           // current user. Denied rows are deleted and treated as not included.
           if (isInclude && webPart.checkAccess)
           {
            int ID=int.Parse(row["ID"].ToString());
            SPListItem myItem = myList.GetItemById(ID);
            Boolean hasAccess = myItem.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems);
            if (webPart.trace) webPart.DebugLog += "<br><b>" + ID + "</b>:Access=" + hasAccess;
            if (!hasAccess) { row.Delete(); isInclude = false;} 

           }
          }
          if (isInclude && !skipList)
          {
          if (webPart.trace) webPart.DebugLog += "|including..";
           string parentWebUrl = myList.ParentWebUrl;
           // The root web "/" becomes an empty string, so later concatenations such as
           // parentWebUrl + "/Lists/..." do not produce a double slash.
           if (parentWebUrl == "/") parentWebUrl = "";
           rowListNames.Add(parentUrl + "/" + myList.Title);
           if (!string.IsNullOrEmpty(taskSite))
           {
            if (parentWebUrl == "") parentWebUrl = taskSite;
            else
            {
             int pk = taskSite.IndexOf("/personal/");
             if (pk >= 0) 
             {
              if (webPart.trace) webPart.DebugLog += "<li>MySite ParentURL=" + parentWebUrl;
              parentWebUrl = taskSite.Substring(0, pk) + parentWebUrl;
              if (webPart.trace) webPart.DebugLog += "<li>parentUrl 2=" + parentWebUrl;
             }
             else
             {
             if (webPart.trace) webPart.DebugLog += "<li>ParentURL=" + parentWebUrl;
             int pk2 = parentWebUrl.LastIndexOf("/");
             if (pk2 > 0) 
             {
              string pSite = parentWebUrl.Substring(0, pk2);
              if (webPart.trace) webPart.DebugLog += "|" + pSite;
              if (taskSite.EndsWith(pSite)) parentWebUrl = parentWebUrl.Substring(pk2);
              if (webPart.trace) webPart.DebugLog += "|" + parentWebUrl;
             }

             string taskBaseSite = taskSite;
             pk2 = taskBaseSite.IndexOf("//");
             if (pk2 > 0) taskBaseSite = taskBaseSite.Substring(pk2 + 2);
             pk2 = taskBaseSite.IndexOf("/");
             if (pk2 > 0) taskBaseSite = taskBaseSite.Substring(pk2);
             if (webPart.trace) webPart.DebugLog += "|" + taskBaseSite;

             if (parentWebUrl.ToLower().StartsWith(taskBaseSite.ToLower())) parentWebUrl = parentWebUrl.Substring(taskBaseSite.Length);
             if (webPart.trace) webPart.DebugLog += "<li>parentUrl 2=" + parentWebUrl;
             parentWebUrl = taskSite + parentWebUrl;
             }
            }
            // parentUrl takes the rebased value only when taskSite is set. Otherwise it keeps the
            // list's raw ParentWebUrl, which can be "/" for the root web.
            parentUrl = parentWebUrl;
           }
           // expandedUsers collects the second and later assignees of this row when doExpand is
           // on. Each of them becomes a copied row after the column loop.
           ArrayList expandedUsers = new ArrayList();
           foreach (DataColumn col in row.Row.Table.Columns)
           {
            // columnIndex points into webPart.columns and the parallel webPart.formats array. It
            // is -1 for helper columns that are not displayed, which turns off every format-driven
            // branch.
            int columnIndex = System.Array.IndexOf(webPart.columns, col.Caption);
            bool userAsSingle = columnIndex >= 0 && webPart.formats[columnIndex].StartsWith("/user");
            bool isIconFormat = columnIndex >= 0 && webPart.formats[columnIndex].ToLower() == "/icon";
            // Column values are traced only for the first included row (count is 0), which keeps
            // the debug log short.
            if (webPart.trace && count == 0) 
            {
            webPart.DebugLog+="<li>column="+col.Caption + "|"+ col.DataType;
            if(col.Caption=="Status")  webPart.DebugLog += "|" + row["Status"];
            if (!string.IsNullOrEmpty(row[col.Caption].ToString())) webPart.DebugLog += "="+  row[col.Caption].ToString();
            }
            // Column totals strip a lookup prefix before parsing. For example, "3;#12.5" becomes
            // "12.5" and is added to ColSumValue at the column's position. Empty cells are
            // skipped. A value that will not convert is reported once per failing cell and leaves
            // the running total unchanged.
            if (webPart.ColSumNames.Contains(col.Caption))
            {
             try
             {
              int id = webPart.ColSumNames.IndexOf(col.Caption);
              string val = row[col.Caption].ToString();
              if (!string.IsNullOrEmpty(val))
              {
               if (val.Contains(";#"))
               {
                int pexp=val.IndexOf(";#");
                val = val.Substring(pexp + 2);
               }

               decimal n1 = System.Convert.ToDecimal(val);
               decimal n2 = System.Convert.ToDecimal(webPart.ColSumValue[id]);
               webPart.ColSumValue[id] = n2 + n1;
               if (webPart.trace) webPart.DebugLog += "<br>summing " + col.Caption+"=" + webPart.ColSumValue[id];
              }
             }
             catch(System.Exception colE)
             {
              webPart.ErrorLog += "<br>Column Total Error for " + col.Caption + ";" + colE.Message;
             }
            }
            // The branches below are chosen by column name. Each cell takes exactly one branch.
            // The blank-string step after the chain applies to all of them.
            if (col.Caption == "RowID") { row["RowID"] = rowId;rowId++;}
            else if (col.Caption == "ListId")
            {
             // When sorting or grouping by list, the cell holds the plain title so groups and sort
             // order follow the name. Otherwise it holds a link: under taskSite it points to
             // parentUrl/Lists/<root folder>, and without taskSite it uses the list's default view
             // URL. ListId2 always keeps the plain title for filters and combos.
             if (webPart.sortByListId || webPart.groupBy=="ListId")
             { row["ListId"] = myList.Title;}
             else if (!string.IsNullOrEmpty(taskSite))
             row["ListId"] = "<a href='" + parentUrl + "/Lists/" + myList.RootFolder.Name + "' title='go to Task List..'>" + HttpUtility.HtmlEncode(myList.Title) + "</a>";
             else
             {
             row["ListId"] = "<a href='" + myList.DefaultViewUrl + "' title='go to Task List..' target=_top>" + HttpUtility.HtmlEncode(myList.Title) + "</a>";
             }
            row["ListId2"] = myList.Title;
            }
            else if (col.Caption == "Site")
            {
             if (webPart.trace) webPart.DebugLog += "<br>Site ID=" + row["WebId"]; 
             // Grouping by site needs the plain web title in the cell. Otherwise the cell is a
             // link to the web, and with the "/icon" format the link shows the site logo when one
             // is set. Site2 and ParentWebUrl keep the plain title and URL for sorting and other
             // uses.
             if (webPart.groupBy=="Site")
             { row["Site"] = myList.ParentWeb.Title;}
             else
             {
             string siteTitle = HttpUtility.HtmlEncode(myList.ParentWeb.Title);
             if (isIconFormat)
             {
             string iconUrl = myList.ParentWeb.SiteLogoUrl;
             if (!string.IsNullOrEmpty(iconUrl ))
              siteTitle = "<img border=0 class=AECWicon src='" + iconUrl +"'"+ webPart.iconSize + " title='" + HttpUtility.HtmlEncode(myList.ParentWeb.Title) + "..'>";
             }
             row["Site"] = "<a href='" + (parentWebUrl == "" ? "/" : parentWebUrl) + "' title='go to the Site..'>"+ siteTitle + "</a>";
             }
             row["ParentWebUrl"] = parentWebUrl;
             row["Site2"] = myList.ParentWeb.Title;
            }
            else if (col.Caption == "Title")
            {
             // An empty Title is left as is. Otherwise the cell becomes a link to the item's
             // display form, or to its edit form when showEditForm is set. Title2 keeps the plain
             // text for filtering and combos.
             if (!string.IsNullOrEmpty(row[col.Caption].ToString()))
             {
             string myID = row["ID"].ToString();
             string dispUrl = parentUrl + "/";
             if(webPart.trace)webPart.DebugLog += "<br>DispForm="+ myList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
             
             if (showEditForm) dispUrl += myList.Forms[PAGETYPE.PAGE_EDITFORM].Url + "?ID=" + myID;
             else dispUrl += myList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + myID;
              if(!dispUrl.StartsWith("http"))                          dispUrl=dispUrl.Replace("//","/");
              string linkStart = "";
              // The link type is picked in order: an SPFx script call, a modal dialog when SP2010
              // and openInDialog are set (tile mode has no href, otherwise dialogHref is used), a
              // new tab, or a plain link. Every link except the SPFx one passes pageUrl as Source.
              if (webPart.isSPFx)
              {
              string oDialog = "";
		      if (showEditForm)	oDialog = "openItem2('" + dispUrl + "&Source="+referrerUrl+"');";
                      else      oDialog = "openItem('" + myWeb.Url + "/_layouts/15/AEDetailView.aspx?url=" + myWeb.Url +"/Lists/" +  myList.RootFolder.Name + "&itemid=" + myID + "&IsDlg=1&IsSPFx=1&ifr=" + webPart.ifr + "&Source=" + myWeb.Url + referrerUrl + "&hh=0');";
                       linkStart = "<a href='#' onclick=\"" + oDialog + "\">";
              }
              else if (webPart.SP2010 && webPart.openInDialog)
              {
               string dialogHref = "#";
               if(webPart.useDialogUrl) dialogHref=dispUrl;
               if(webPart.isTile) linkStart = "<a style='cursor:pointer' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dispUrl +"&Source="+pageUrl + "', title:'Details', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\">" ;
               else linkStart = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dispUrl + "&Source="+pageUrl+ "', title:'Details', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\" href='" + dialogHref + "'>";
              }
              else if (webPart.openInNewTab) linkStart = "<a href='" + dispUrl + "&Source=" + pageUrl + "' target=_blank>";
              else linkStart = "<a href='" + dispUrl + "&Source=" + pageUrl + "'>";
              row[col.Caption+"2"] = row["Title"].ToString();
              row[col.Caption] = linkStart + HttpUtility.HtmlEncode(row["Title"].ToString()) + "</a>";
           // When a KPI tile is selected, the title is prefixed with a small dot coloured from
           // statusColors at that tile's index.
           if (webPart.kpiFilterSelected >= 0)
           {
            row[col.Caption]="<div style='float:left;width:12px;height:12px;margin-top:3px;border-radius:50%;margin-right:8px;background:"
                    + webPart.statusColors[webPart.kpiFilterSelected] + "'></div>" + row[col.Caption];
           }
             }
            }
            else if (col.Caption == "AddNewItem")
            {
              string myID = row["ID"].ToString();
              // The new-item link opens the list's new form in a dialog whose title is the
              // tooltip. If the label ends in .jpg, .gif or .png, it is shown as an image;
              // otherwise it is shown as text.
              string newUrl = parentUrl + "/" + myList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
              if (!newUrl.StartsWith("http")) newUrl = newUrl.Replace("//", "/");
              string linkStart = "<a onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + newUrl+"', title:'"+
                        webPart.addNewItemTooltip + "', dialogReturnValueCallback:RefreshCallback})}tdql1();\" href=\"#\">";
               string newItemLabel = webPart.addNewItem;
               if (newItemLabel.EndsWith (".jpg")
                || newItemLabel.EndsWith (".gif") 
                || newItemLabel.EndsWith (".png"))
                         newItemLabel="<img src='" + webPart.addNewItem + "' border=0 title='"
                                     + webPart.addNewItemTooltip +"..'>";
              row[col.Caption] = linkStart + newItemLabel + "</a>";
            }
            else if (col.Caption == "Author" || col.Caption == "AssignedTo" ||
                 col.Caption == "Editor" || userAsSingle)
            {
             try
             {
            if (!string.IsNullOrEmpty(row[col.Caption].ToString()))
            {
            // A filled user cell holds "id;#name". Splitting on ';' gives "id", "#name", and
            // dropping the first character of the second part leaves the name. For example,
            // "12;#Pat Lee" becomes "Pat Lee".
            string userValue = row[col.Caption].ToString();
            if (webPart.trace && col.Caption=="AssignedTo") webPart.DebugLog += userValue;
            string[] s2=userValue.Split(';');
            string userName =s2[1].Substring(1);
            row[col.Caption] =userName;
            }
            else if (col.Caption == "AssignedTo" || userAsSingle)
            {
             // An empty AssignedTo (or "/user" column) is read from the list item itself and
             // parsed as a multi-user value. Names are joined with ", ", or with "¬ " when an
             // AssignedTo combo needs to split them later. With doExpand on, the cell keeps only
             // the first name and the rest go to expandedUsers.
             try
             {
             int ID=int.Parse(row["ID"].ToString());
             if (webPart.trace) webPart.DebugLog += "<li>MU AssignedTo:" + ID + "=";
             SPListItem myItem = myList.GetItemById(ID);
             if (myItem[col.Caption] != null)
             {
             string userValue = myItem[col.Caption].ToString();
              if (webPart.trace) webPart.DebugLog += ":" + userValue;
             SPFieldUserValueCollection multiUsers = new SPFieldUserValueCollection(myItem.Web, userValue);
             int userIndex = 0;
             string sep = ", ";
             if (webPart.hasAssignedToCombo) sep = "¬ ";
             foreach (SPFieldUserValue fieldValue in multiUsers)
             {
              if (webPart.trace) webPart.DebugLog += "<br>LV=" + fieldValue.LookupValue;
              if (!doExpand)
              {
              if (userIndex > 0) row[col.Caption] += sep;
              row[col.Caption] += fieldValue.LookupValue ;
              }
              else
              {
              if (userIndex == 0) row[col.Caption] = fieldValue.LookupValue;
              else
              {
               expandedUsers.Add(fieldValue.LookupValue);
               if (webPart.trace) webPart.DebugLog += " ..expanding";
              }
              }
              userIndex++;
             }
             }
             }
         catch (System.Exception assgError)
         {
                // An item-level failure is logged unless suppressErrors is set. The outer catch
                // below logs any other user-column failure without that switch.
                string msg = "<br>AssignedTo Error: " + assgError.Message + " /ID=" + row["ID"].ToString() + "/List=" + myList.Title + "/Site=" + myList.ParentWeb.Title;
                if(!webPart.suppressErrors) webPart.ErrorLog += msg;
                if(webPart.trace) webPart.DebugLog += "<li>" + msg + "<br>" + assgError.StackTrace;
         }
            }

             }
             catch (System.Exception localE)
             {
              webPart.ErrorLog += "<br>UserColumn Error: " + localE.Message;
             }
            }
            else if (col.Caption == "Created" || col.Caption == "Modified" ||
                 col.Caption == "DueDate" || col.Caption == "StartDate" || webPart.dateColumns.Contains(col.Caption))
            {
             try
             {
             if (!string.IsNullOrEmpty(row[col.Caption].ToString()))
             {
              // Date cells may carry an "id;#" prefix, which is removed before parsing with the
              // current culture. The shadow column keeps the full time only when a "<name>2"
              // column is displayed with a "/d" format; otherwise it keeps the date alone. The
              // visible cell becomes the short date.
              string dateText = row[col.Caption].ToString();
              int p = dateText.IndexOf(";#");
              if (p > 0) dateText = dateText.Substring(p + 2);
              DateTime dt1 = DateTime.Parse(dateText);
              int j2=System.Array.IndexOf(webPart.columns, col.Caption+"2");
              if (j2 >= 0 && webPart.formats[j2].StartsWith("/d"))
              {
              if (webPart.trace) webPart.DebugLog += "<li>Date Format for " + col.Caption +"2=" + j2 + "|" + webPart.formats[j2];
              row[col.Caption + "2"] = new DateTime(dt1.Year, dt1.Month, dt1.Day, dt1.Hour, dt1.Minute, dt1.Second);
              }
              else
              {
              row[col.Caption + "2"] = new DateTime(dt1.Year, dt1.Month, dt1.Day );
              }
              row[col.Caption] = dt1.ToShortDateString();
             }
             }
             catch (System.Exception localE)
             {
              webPart.ErrorLog += "<br>Date Column Error: " + localE.Message;
             }
            }
            else if (col.Caption == "PercentComplete")
            {
             try
             {
            if (!string.IsNullOrEmpty(row[col.Caption].ToString()))
            {
             string s=row[col.Caption].ToString();
             if (webPart.trace) webPart.DebugLog += "<li>PercentComplete=" + s;
             // PercentComplete arrives as an invariant-culture fraction. For example, "0.5" is
             // shown as 50 % (p0 format in the current culture), and PercentComplete2 stores 50.
             // The stored number is the fraction times 100, truncated to an integer.
             double dp=Convert.ToDouble( s,System.Globalization.CultureInfo.InvariantCulture);
             row[col.Caption] = String.Format("{0:p0}", dp);
             int n2=(int)(dp*100);
             row[col.Caption+"2"] = n2;
             if (webPart.trace) webPart.DebugLog += "<li>PercentComplete2=" + n2;
            }
             }
             catch (System.Exception localE)
             {
              webPart.ErrorLog += "<br>PercentColumn Error: " + localE.Message;
             }
            }
            else if (col.Caption == "Status" && webPart.MuiEnabled)
            {
            // With MUI enabled, a status equal to one of the eight defaultstati is replaced by the
            // stati entry at the same index. With showStatusIcons, the cell becomes
            // "original|translated", or stays the original when nothing matched.
            string s=row[col.Caption].ToString();
            string s2=s;
             for(int m=0;m<8;++m)
             {
              if (s == webPart.defaultstati[m])
              {
               s = webPart.stati[m];
               row[col.Caption] = s;
               if (!webPart.showStatusIcons) break;
               s2+="|"+s;
               break;
              }
             }
            if (webPart.showStatusIcons) row[col.Caption]=s2;
            }
            else if (col.Caption=="ParentID")
            {
             if (webPart.trace) webPart.DebugLog +="<li>ParentID=" +  row[col.Caption].ToString();
            }
            else
            {
            // Apply Column Format
                try
                 {
                 // Other columns use their "/x..." format. The second character picks the type and
                 // the rest is the .NET format string. For example, "/dyyyy-MM-dd" formats a
                 // parsed date as yyyy-MM-dd, "/c" defaults to "c2", and "/y" maps "0" and "1" to
                 // no and yes. "/lookup:" is tested first because it also starts with a type
                 // letter.
                 if (columnIndex >= 0 && webPart.formats[columnIndex].StartsWith("/"))
                 {
                 if (webPart.trace) webPart.DebugLog += "<li>Format for " + col.Caption + "=" + columnIndex + "|" + webPart.formats[columnIndex];
                 string type = webPart.formats[columnIndex].Substring(1,1);
                 string fmt = webPart.formats[columnIndex].Substring(2);
                 if (webPart.trace) webPart.DebugLog += "|"+type;
                 string val = row[col.Caption].ToString();
                 if (webPart.formats[columnIndex].StartsWith("/lookup:"))
                 {
                 int j2=webPart.formats[columnIndex].IndexOf("/lookup:");
                 string lookingFor = webPart.formats[columnIndex].Substring(j2+8);
                 // Lookup cells are stored as "value|WebId|target". The format part after
                 // "/lookup:" becomes the third part.
                 row[col.Caption] = val+"|" + row["WebId"] + "|" + lookingFor;
                 }
                 else if (type == "d")
                 {
                 if (!string.IsNullOrEmpty(val))
                 { 
                   if (string.IsNullOrEmpty(fmt)) fmt = "d";
                   if (webPart.trace) webPart.DebugLog+="|"+fmt;
                   DateTime dt1;
                   if (DateTime.TryParse(val, out dt1))
                   {row[col.Caption] = String.Format("{0:" + fmt + "}", dt1);}
                 }
                 }
                 else if (type == "c")
                 {
                 if (!string.IsNullOrEmpty(val))
                 { 
                   if (string.IsNullOrEmpty(fmt)) fmt = "c2";
                   if (webPart.trace) webPart.DebugLog+="|"+ val;
                   if (val.Contains(";#"))
                   {
                    int pexp = val.IndexOf(";#");
                    val = val.Substring(pexp + 2);
                   }
                   try
                   {
                   // Numbers are parsed with the invariant culture after any "id;#" prefix is
                   // dropped, then formatted with fmt in the current culture. A parse failure
                   // leaves the raw value in place.
                   double db1= Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture);
                   row[col.Caption] = String.Format("{0:" + fmt + "}", db1);
                   }
                   catch (System.Exception colErr)
                   {
                        webPart.ErrorLog += "<br>Column Currency Format Error: " + colErr.Message;
                   }
                 }
                 }
                 else if (type == "y")
                 {
                 if (!string.IsNullOrEmpty(val))
                 { 
                   if (val == "0") row[col.Caption] = "no";
                   else if (val == "1") row[col.Caption] = "yes";
                 }
                 }
                 }
                 }
                 catch(System.Exception flocE)
                 {
                        webPart.ErrorLog += "<br>Column Format Error: " + flocE.Message;
                 }
            }
            // When the group field name is hidden, empty string cells become a single space, so no
            // blank cell reaches the grid or the group headers.
            if (!GroupState.displayGroupFieldName && col.DataType == System.Type.GetType("System.String")
            && string.IsNullOrEmpty(row[col.Caption].ToString())
            )
            {
             row[col.Caption] = " ";
            }
           }
           // Each extra assignee produces a copy of the finished row with only AssignedTo changed.
           // The copies carry the same RowID as the original row.
           foreach (string user in expandedUsers)
           {
            dtAdd.ImportRow(row.Row);
            int nrows = dtAdd.Rows.Count;
            dtAdd.Rows[nrows - 1]["AssignedTo"] = user;
           }
           // count advances once per included row, so only the first row's columns are traced.
           count++;
           }
         }
         finally
         {
          if (myWeb != null) myWeb.Dispose();
         }
        }
       }

       // Copied assignee rows join the table only after the loop, so they are not visited by it.
       if (doExpand) dt.Merge(dtAdd); 

       if (cacheDuration > 0)
       {
        // A copy is cached with an absolute expiry cacheDuration minutes from now and no sliding
        // expiry. Column totals are cached beside it under key + "Sum" when totals are configured,
        // so a cached load can restore them.
        System.Web.HttpContext.Current.Cache.Insert(key, dt.Copy(), null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
        if (!string.IsNullOrEmpty(webPart.totalColumns))
        System.Web.HttpContext.Current.Cache.Insert(key+"Sum", webPart.ColSumValue, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
        if (webPart.trace) webPart.DebugLog += "<li>Data added to cache..";
       }
      }
      else
      {
       if (webPart.trace) webPart.DebugLog += "<li>fetching Data from cache  using " + key; 
       // Later steps change the table (the AssignedTo separator rewrite), so they work on a copy
       // and the cached table stays as built.
       dt = ((DataTable)System.Web.HttpContext.Current.Cache[key]).Copy();
       if (!string.IsNullOrEmpty(webPart.totalColumns))
       webPart.ColSumValue = (ArrayList)System.Web.HttpContext.Current.Cache[key+"Sum"];
       if (webPart.trace) webPart.DebugLog += "<li>fetched Data from cache";
       dataView = new DataView(dt);
      }

      if (webPart.trace) webPart.DebugLog += "<li>DataView Sort="; 
      // Sorting by site replaces a list sort because both assign Sort. The AssignedTo sort
      // settings below then either append to that sort or set their own.
      if (webPart.sortByListId)
      {
       if (webPart.sortDir == "desc") dataView.Sort = " ListId DESC";
       else dataView.Sort = " ListId ASC";
      }
  
     if (webPart.sortByWebId)
     {
      if (webPart.sortDir == "desc") dataView.Sort = " Site2 DESC";
      else dataView.Sort = " Site2 ASC";
     }
     if (!string.IsNullOrEmpty(webPart.sortByAssignedTo))
     {
      if (webPart.sortByListId || webPart.sortByWebId)
      {
       if (!string.IsNullOrEmpty(webPart.sortExp))
       {
       if (webPart.sortExp == "AssignedTo")
       {
       dataView.Sort += "," + webPart.sortExp + " " + webPart.sortDir;
       }
       }
       else dataView.Sort += "," + webPart.sortByAssignedTo.Replace("/desc", " DESC") + " " + webPart.sortDir;
      }
      else if(!string.IsNullOrEmpty(webPart.sortExp))
      {
      // Without a list or site sort, a clicked sortExp takes over only for AssignedTo or the
      // custom user column.
      if (webPart.sortExp == "AssignedTo" || webPart.sortExp == customUserColumn) dataView.Sort = webPart.sortExp + " " + webPart.sortDir;
      }
      else
      {
      // The configured sort is a comma- or semicolon-separated list. For example,
      // "DueDate/desc;Title" becomes the sort "DueDate DESC,Title".
      string[] sortColumns = webPart.sortByAssignedTo.Split(new char[2] {',',';'});
      string sortList = "";
      for (int m = 0; m < sortColumns.Length; m++)
      {
       if(sortColumns[m].EndsWith("/desc")) sortColumns[m]=sortColumns[m].Replace("/desc", " DESC");
       if (m > 0) sortList += ",";
       sortList += sortColumns[m].Trim();
      }
      dataView.Sort = sortList ;
      }
     }
     if (webPart.trace) webPart.DebugLog+=dataView.Sort;

     string rowFilter = "";

     if (!string.IsNullOrEmpty(webPart.searchFilter))
     {
      // The blank first combo entry comes from the AESV_EmptyCombo app setting or defaults to an
      // empty string. Selecting it later means "no filter" for that combo.
      string emptyCombo = "";
      string eCombo = ConfigurationSettings.AppSettings["AESV_EmptyCombo"];
      if (!string.IsNullOrEmpty(eCombo)) emptyCombo = eCombo;
      bool multiChoice = false;
      bool isMUComboFilter=false;
      for (int k = 0; k < webPart.sFilter.Length; k++)
      {
      string sf = webPart.sFilter[k];
      // sFilter entries starting with "@" are dropdowns whose items are collected from the current
      // table. Title, ListId and Site read their plain "2" columns.
      if (sf.StartsWith("@"))
      {
       try
       {
         sf = sf.Substring(1);
         if (sf == "Title" || sf == "ListId" || sf == "Site") sf += "2";
        if ((webPart.comboValues[k] as ArrayList).Count == 0)
         {//init
         (webPart.comboValues[k] as ArrayList).Add(emptyCombo);
         }
         foreach (System.Data.DataRow xrow in dt.Rows)
         {
          // A filter name with spaces is switched to its "_x0020_" form only if a configured
          // column has that exact name.
          if (sf.Contains(" "))
          {
           string sf2=sf.Replace(" ", "_x0020_");
           for (int i2 = 0; i2 < webPart.columns.Length; i2++)
           {
            if (webPart.columns[i2] == sf2)
            {
             sf = sf2;
             break;
            }
           }
          }
          string sVal = xrow[sf].ToString();
          // Date combos list yyyy-MM-dd values taken from the typed shadow column, not the display
          // text.
          if (sf == "DueDate" || sf == "StartDate") sVal = string.Format("{0:yyyy-MM-dd}", xrow[sf + "2"]);
          // AssignedTo cells joined with "¬" (see the user-column step) are split, so each person
          // appears once in the combo. isMUComboFilter records that the separators must be
          // rewritten afterwards.
          if (sf == "AssignedTo" && sVal.Contains("¬"))
          {
          isMUComboFilter = true;
         if (webPart.trace) webPart.DebugLog+="<br>fill MU combo:" + sVal + "|id=" + xrow["ID"].ToString();
          char[] delimiters= new char[1]{'¬'};

         foreach (string val2 in sVal.Split(delimiters))
         {
          string sVal2 = val2.Trim();
           if(webPart.trace) webPart.DebugLog+="<br>-"+sVal2;
           if (!(webPart.comboValues[k] as ArrayList).Contains(sVal2))
            (webPart.comboValues[k] as ArrayList).Add(sVal2);


         }
          }
          else if (sVal.StartsWith(";#") && sVal.EndsWith(";#"))
          {
           multiChoice = true;
           sVal=sVal.Replace(";#", "|");
           sVal=sVal.Trim(new char[1]{'|'});
           if (webPart.trace) webPart.DebugLog+="<li>MultichoiceCombo:"+sVal;
           string[] multiChoiceValues=sVal.Split(new char[1]{'|'});
           for (int k2 = 0; k2 < multiChoiceValues.Length; k2++)
           {
             if (!(webPart.comboValues[k] as ArrayList).Contains(multiChoiceValues[k2]))
             {
              if (webPart.trace) webPart.DebugLog+="<br>MultiChoice added to Combo:" + sf + "=" + multiChoiceValues[k2];
              (webPart.comboValues[k] as ArrayList).Add(multiChoiceValues[k2]);
             }
           }
          }
          else
          {
          if (webPart.trace) webPart.DebugLog += "<br>fill combo:" + sVal + "|id=" + xrow["ID"].ToString();
          // Lookup values "5;#Name" are stored as "Name¦5;#". The list then sorts by display name,
          // and after binding the split restores the text "Name" and the value "5;#Name".
          if (!string.IsNullOrEmpty(sVal) && sVal.Contains(";#"))
          {
           int p = sVal.IndexOf(";#");
           sVal = sVal.Substring(p+2) + "¦" + sVal.Substring(0,p+2);
          }
          if (!(webPart.comboValues[k] as ArrayList).Contains(sVal))
          {
           (webPart.comboValues[k] as ArrayList).Add(sVal);
           if (webPart.trace) webPart.DebugLog += "|added=" + sVal;
          }
          }
         }
         // "Not Completed" is a synthetic Status item. The filter step below turns it into
         // Status<>'Completed'.
         if(sf=="Status" && webPart.notCompletedPreset) (webPart.comboValues[k] as ArrayList).Add("Not Completed"); 
        }
        catch (System.Exception locE)
        {
         webPart.ErrorLog += "<br>Combo Fill Error: " + locE.Message;
         if (webPart.trace) webPart.DebugLog += "<li>Combo Fill Error:<br>" + locE.StackTrace;
         // A fill failure ends BuildRollup at once, so no grid is bound for this request.
         return;
        }

        // Items are rebound only on the first load or while editing. On other postbacks the combo
        // keeps the items it already has.
        if (!webPart.Page.IsPostBack || webPart.wpEditing)
        {
        if (webPart.trace) webPart.DebugLog+="<li>Combo DataBind:"+sf;
        try
        {
        webPart.combo[k].DataSource = webPart.comboValues[k] as ArrayList;
        (webPart.comboValues[k] as ArrayList).Sort();
        webPart.combo[k].DataBind();
        foreach (System.Web.UI.WebControls.ListItem comboItem in webPart.combo[k].Items)
        {
         if (comboItem.Text.Contains("¦"))
         {
          string itemText=comboItem.Text;
          int p = itemText.IndexOf("¦");
          comboItem.Text = itemText.Substring(0, p);
          comboItem.Value = itemText.Substring(p+1) + itemText.Substring(0,p);
         }
        }
        }
        catch (System.Exception locE)
        {
        // A custom AESV_ComboError message, when configured, replaces the technical message. Both
        // paths then end the method.
        string comboError = ConfigurationSettings.AppSettings["AESV_ComboError"];
        if (!string.IsNullOrEmpty(comboError)) { webPart.ErrorLog += "<br>" + comboError; }
        else
        {
         webPart.ErrorLog += "<br>Combo Data Bind Error: " + locE.Message;
         webPart.DebugLog += "<br>Combo Data Bind Error: " + locE.StackTrace;
        }
         return;
        }
        }
       }
       }

       // Once the AssignedTo combo is filled, "¬" separators in the table are turned into commas
       // for display and LIKE matching.
       if (isMUComboFilter)
       {
        foreach (System.Data.DataRow xrow in dt.Rows)
        {
         string assignees = xrow["AssignedTo"].ToString();
         xrow["AssignedTo"] = assignees.Replace("¬", ",");
        }

       }
       for (int i = 0; i < webPart.sFilter.Length; i++)
       {
        try
        {
        string sf = webPart.sFilter[i];
        if (webPart.trace) webPart.DebugLog += "<li>processing Filter: " + sf;
        string val = "";
        // Text boxes default to a contains match. "{f}" is later replaced by the escaped value and
        // prefixed with the column name and the comparison in sCompar.
        string valuePattern = " LIKE '%{f}%'";
        bool multichoiceFilter = false;
        bool isStatusFilter = false;
        if (sf.Contains(" "))
        {
          string sf2 = sf.Replace(" ", "_x0020_");
          if (sf2.StartsWith("@")) sf2 = sf2.Substring(1);
           for (int i2 = 0; i2 < webPart.columns.Length; i2++)
            {
             if (webPart.columns[i2] == sf2)
             {
              if (sf.StartsWith("@")) sf = "@" + sf2;
              else sf = sf2;
              if(webPart.trace)webPart.DebugLog+="|"+sf ;
              break;
             }
            }
        }
        if (sf.StartsWith("@"))
        {
         sf = sf.Substring(1);
         // A combo uses its selected value, and the empty entry disables it. Combos match exactly
         // except AssignedTo, and except all combos once any multi-choice value was seen. Dates
         // move to the shadow column with an invariant #MM/dd/yyyy# literal.
         val = webPart.combo[i].SelectedValue;
         if (val == emptyCombo) val = "";
         if (sf != "AssignedTo" && !multiChoice) valuePattern="'{f}'";
         if (sf == "DueDate" || sf == "StartDate")
         {
           if (!string.IsNullOrEmpty(val))
           {
            sf += "2";
            DateTime dt1=DateTime.Parse(val);
            val = dt1.ToString("d", CultureInfo.InvariantCulture);
            valuePattern = "#{f}#";
           }
         }
         if (sf == "Status" && val == "Not Completed")
         {
         isStatusFilter = true;
         val="Completed";
         }
         multichoiceFilter = true;

        }
        else if (sf.StartsWith("!"))
        {
        sf=sf.Substring(1);
        val = webPart.tbox[i].Text;
        valuePattern="'{f}'";
        }
        else
        {
         val = webPart.tbox[i].Text;
         // Plain text boxes on decimal or DateTime columns switch to a quoted exact value so
         // sCompar can hold "=", "<" and similar. DueDate and StartDate, when not already typed,
         // move to their shadow columns.
         if (dt.Columns[sf].DataType == typeof(System.Decimal)) valuePattern = "'{f}'";
         else if (dt.Columns[sf].DataType == typeof(System.DateTime)) valuePattern = "'{f}'";
         else if (sf == "DueDate" || sf == "StartDate")
         {
           if (!string.IsNullOrEmpty(val))
           {
            sf += "2";
            DateTime dt1=DateTime.Parse(val);
            val = dt1.ToString("d", CultureInfo.InvariantCulture);
            valuePattern = "#{f}#";
           }

         }
        }
        // A "<" or ">" comparison cannot use LIKE, so the value is quoted. For the four standard
        // date fields it is compared against the shadow column as a #date# literal.
        if (webPart.sCompar[i].StartsWith("<") || webPart.sCompar[i].StartsWith(">"))
        {
         if (valuePattern.StartsWith(" LIKE"))
         {
         valuePattern="'{f}'";
         if (sf == "DueDate" || sf == "StartDate" || sf == "Created" || sf == "Modified")
         {
           if (!string.IsNullOrEmpty(val))
           {
            sf += "2";
            DateTime dt1=DateTime.Parse(val);
            val = dt1.ToString("d", CultureInfo.InvariantCulture);
            valuePattern = "#{f}#";
           }
         }
         }
        }
        if (sf == "Title" || sf == "ListId" || sf == "Site") sf += "2";
        if (webPart.trace) webPart.DebugLog+="<br>Filter value="+val + "|fopera="+valuePattern+"|sCompar["+i+"]:"+webPart.sCompar[i]+"|Datatype="+dt.Columns[sf].DataType;
        if (!string.IsNullOrEmpty(val))
        {
        // Combo values on non-string, non-date columns are inserted unquoted so numbers compare as
        // numbers.
        if (multichoiceFilter && dt.Columns[sf].DataType != typeof(string) && valuePattern != "#{f}#") valuePattern="{f}";
        if (sf.Contains(" ")) sf = "[" + sf + "]";
        // LIKE supplies its own operator, so sCompar[i] is cleared on the web part itself, not
        // only for this expression.
        if(valuePattern==" LIKE '%{f}%'") webPart.sCompar[i]="";
        sf=sf+webPart.sCompar[i]+valuePattern ;
        // The "Not Completed" combo item replaces the expression with Status<>'Completed'.
        if (isStatusFilter) sf = "Status<>" + valuePattern; 
        if(webPart.trace)webPart.DebugLog+="<li>Filter added="+sf;
        // Filters are chained with the operator in sOperat[i]. For example, a Title box "abc" and
        // a Status combo "Active" with sCompar "=" and sOperat "AND" give: Title2 LIKE '%abc%' AND
        // Status='Active'.
        if (rowFilter != "") rowFilter = rowFilter + " " + webPart.sOperat[i] + " ";
        // Single quotes are doubled for quoted patterns. For LIKE, the characters [, ], * and %
        // are also wrapped in brackets, so "50%" is searched as the literal "50[%]".
        if (valuePattern == " LIKE '%{f}%'" || valuePattern == "'{f}'") val = val.Replace("'", "''");
        if (valuePattern == " LIKE '%{f}%'") val = System.Text.RegularExpressions.Regex.Replace(val, @"[\[\]*%]", "[$0]");
        rowFilter = rowFilter + sf.Replace("{f}", val);
        }
        }
        catch (System.Exception locE)
        {
         webPart.ErrorLog += "<br>Search Filter Error <b>" + rowFilter + "</b>: " + locE.Message;
         if (webPart.trace) webPart.DebugLog += "<li>" + locE.StackTrace;
        }
       }

        try
        {
          if (webPart.trace) webPart.DebugLog += "<li>Search Filter Expression: " + rowFilter;
        }
        catch (System.Exception flocE)
        {
         webPart.ErrorLog += "<br>Filter Expression Error <b>" + rowFilter + "</b>: " + flocE.Message;
        }
     }

     // A grid suppressed earlier stays unbuilt. When search filters exist, the grid appears only
     // after a filter is submitted, Show All is chosen or an export is requested.
     if (webPart.suppressGV) { return; } 
     if (!webPart.showAll && !webPart.filterSubmitted && !string.IsNullOrEmpty(webPart.searchFilter) && !webPart.exportClicked)
     {
      if (webPart.trace) webPart.DebugLog+="<li>No filter set, suppressing GV";
      webPart.suppressGV=true;
      return;
     }

     // Columns are rebuilt on every run from the columns and headers arrays, which must have the
     // same length. A header left equal to its internal name gets a friendlier default for a few
     // known fields.
     webPart.Grid.Columns.Clear();
      for (int i = 0; i < webPart.columns.Length; i++)
      {
       try
        {
         BoundField bfld = new BoundField();
         bfld.DataField = webPart.columns[i];
         bfld.HeaderText = webPart.headers[i];
         if (webPart.columns[i] == "PercentComplete")
         {
          if (webPart.ShowPercentBar) bfld.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;
          else bfld.HeaderStyle.HorizontalAlign = HorizontalAlign.Right;
          if (webPart.headers[i] == webPart.columns[i])     bfld.HeaderText = "% Complete";
         }
         else if (webPart.columns[i] == "DocIcon")
         {
          if (webPart.headers[i] == webPart.columns[i])     bfld.HeaderText = "Type";
         }
         else if (webPart.columns[i] == "FileRef")
         {
          if (webPart.headers[i] == webPart.columns[i])     bfld.HeaderText = "Name";
         }
         else if (webPart.columns[i] == "ListId")
         {
             if (webPart.headers[i]==webPart.columns[i]) bfld.HeaderText="List";
          bfld.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;
         }
         else bfld.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;
          bfld.SortExpression = webPart.columns[i];
        if (webPart.trace) webPart.DebugLog+="<li>adding column:"+ bfld;
        webPart.Grid.Columns.Add(bfld);
        }
        catch
        {
        webPart.ErrorLog += "<br>List Column not found: " + webPart.columns[i];
         return;
        }
      }
    if (!string.IsNullOrEmpty(webPart.groupBy))
    {
      webPart.Grid.AllowGrouping = true;
      webPart.Grid.AllowGroupCollapse = true;
        if (!GroupState.displayGroupFieldName) webPart.Grid.DisplayGroupFieldName = false;
        webPart.Grid.GroupField = webPart.groupBy;
        webPart.Grid.GroupDescriptionField = "";
        webPart.Grid.GroupFieldDisplayName = webPart.groupDisplayName;
        }

        // Each ';'-separated KPI filter may end with "¦label". The label replaces stati[k] and
        // becomes the subheader when that tile is selected.
        if (webPart.kpiMode && !string.IsNullOrEmpty(webPart.kpiFilters))
        {
         string lastFilter="";
         string[] kpiF=webPart.kpiFilters.Split(';');
         webPart.nbrKPITiles=kpiF.Length;
         if (webPart.trace) webPart.DebugLog+="<li>KPI filters:"+webPart.nbrKPITiles;
         for(int k=0;k<kpiF.Length;++k)
         {
           string kpf=kpiF[k];
           if (webPart.trace) webPart.DebugLog+="<br>KPI filter="+kpf;
           int p=kpf.IndexOf("¦");
           if (p > 0)  {webPart.stati[k]=kpf.Substring(p + 1); kpf = kpf.Substring(0, p);
           if(webPart.kpiFilterSelected==k) webPart.subHeader="<h3>"+webPart.stati[k]+"</h3>";
             }
             // Field names are rewritten to their typed "2" columns by plain text replacement, so
             // DataView comparisons work on values instead of display strings. "{now" is accepted
             // as a synonym for "{today".
             if(kpf.Contains("{now")) kpf=kpf.Replace("{now","{today");
               
             kpf=kpf.Replace("PercentComplete","PercentComplete2");
             kpf=kpf.Replace("Created","Created2");
             kpf=kpf.Replace("Modified","Modified2");
             kpf=kpf.Replace("StartDate","StartDate2");
             kpf=kpf.Replace("DueDate","DueDate2");
             for(int k2=0;k2<webPart.dateColumns.Count;++k2)
             {
              string dc = (string)webPart.dateColumns[k2];
              kpf = kpf.Replace(dc, dc + "2");
             }
             if (kpf.Contains("{"))
             {
              SPUser currentUser = null;
              try{
                 currentUser = SPContext.Current.Web.CurrentUser;
              if(currentUser!=null)
              {
               if (webPart.trace) webPart.DebugLog += "<li>CurrentUser=" + currentUser.Name + "|" + currentUser.LoginName;
               // {username} and {uid} become the current user's display and login names with
               // quotes doubled. If the user cannot be read, the placeholders stay as they are and
               // the error is only traced.
               kpf=kpf.Replace("{username}",currentUser.Name.Replace("'", "''"));
               kpf = kpf.Replace("{uid}", currentUser.LoginName.Replace("'", "''"));
              }
              }catch(System.Exception localE){if (webPart.trace) webPart.DebugLog+="User Info Error: " + localE.Message;}
              kpf=kpf.Replace("{today}", "#" + DateTime.Today.ToString("d", CultureInfo.InvariantCulture) + "#");
              try
              {
               // "{today+7}" becomes "#" plus today plus 7 days in invariant short date form plus
               // "#". The number is the text between the 7-character "{today+" and the closing
               // brace, parsed as Int16. Only the first occurrence of each form is replaced.
               if (kpf.Contains("{today+"))
               {
                int p2=kpf.IndexOf("{today+");
                 int p3=kpf.IndexOf("}", p2 + 1);
                 if (p3 > 0)
                 {
                  string sdays=kpf.Substring(p2 + 7, p3 - p2 - 7);
                  if (webPart.trace) webPart.DebugLog += "<li>nbrDays=" + sdays;
                  short days = Int16.Parse(sdays);
                  kpf=kpf.Substring(0, p2) + "#" + DateTime.Today.AddDays(days).ToString("d", CultureInfo.InvariantCulture)+"#" + kpf.Substring(p3+1);
                 }
               }
               if (kpf.Contains("{today-"))
               {
                int p2=kpf.IndexOf("{today-");
                 int p3=kpf.IndexOf("}", p2 + 1);
                 if (p3 > 0)
                 {
                  string sdays=kpf.Substring(p2 + 7, p3 - p2 - 7);
                  if (webPart.trace) webPart.DebugLog += "<li>nbrDays=" + sdays;
                  short days = Int16.Parse(sdays);
                  kpf=kpf.Substring(0, p2) + "#" + DateTime.Today.AddDays(-days).ToString("d", CultureInfo.InvariantCulture)+"#" + kpf.Substring(p3+1);
                 }
               }
              }
              catch (System.Exception localE)
              {
               webPart.ErrorLog += "Property Filter Today Error:" + kpf + "<br>" + localE.Message;
              }

             }
            if (webPart.kpiFilterSelected == k) lastFilter=kpf; 
            // Each KPI filter is applied in turn to count its rows into statusTotals[k]. The
            // selected tile's expression is kept and AND-ed with the search filter below.
            dataView.RowFilter = kpf;
            webPart.statusTotals[k]=dataView.Count;

         }
         if (!string.IsNullOrEmpty(rowFilter) && !string.IsNullOrEmpty(lastFilter)) rowFilter = "(" + rowFilter + ") AND (" + lastFilter + ")";
         else if (string.IsNullOrEmpty(rowFilter)) rowFilter = lastFilter;
        }
        else if (!string.IsNullOrEmpty(propertyFilter))
        {
        string propertyRowFilter=propertyFilter;
        if (webPart.trace) webPart.DebugLog += "<li>Property Filter Setting=" + propertyRowFilter;

        // The property filter may embed the user's filter field through {filter}, then gets the
        // same shadow-column rewrite as the KPI filters.
        if (propertyRowFilter.Contains("{filter}"))
        {
        propertyRowFilter = propertyRowFilter.Replace("{filter}", webPart.myField.Replace("{now","{today"));
        }
        propertyRowFilter=propertyRowFilter.Replace("PercentComplete","PercentComplete2");
        propertyRowFilter=propertyRowFilter.Replace("Created","Created2");
        // This undoes the rename where "Created" is followed directly by a quote, so a literal
        // such as 'Created' is not turned into 'Created2'.
        propertyRowFilter=propertyRowFilter.Replace("Created2'","Created'");
        propertyRowFilter=propertyRowFilter.Replace("Modified","Modified2");
        propertyRowFilter=propertyRowFilter.Replace("StartDate","StartDate2");
        propertyRowFilter=propertyRowFilter.Replace("DueDate","DueDate2");
        for(int j=0;j<webPart.dateColumns.Count;++j)
        {
         string dc = (string)webPart.dateColumns[j];
         propertyRowFilter = propertyRowFilter.Replace(dc, dc + "2");
        }
        if (propertyRowFilter.Contains("{"))
        {
        SPUser currentUser = null;
        try
        {
        currentUser = SPContext.Current.Web.CurrentUser;

        if(currentUser!=null)
         {
         if (webPart.trace) webPart.DebugLog += "<li>CurrentUser=" + currentUser.Name + "|" + currentUser.LoginName;
         propertyRowFilter=propertyRowFilter.Replace("{username}",currentUser.Name.Replace("'", "''"));
         propertyRowFilter=propertyRowFilter.Replace("{uid}",currentUser.LoginName.Replace("'", "''"));
         }
        }
        catch(System.Exception localE){if(webPart.trace) webPart.DebugLog+="User Info Error: " + localE.Message;}

        propertyRowFilter=propertyRowFilter.Replace("{today}","#" + DateTime.Today.ToString("d", CultureInfo.InvariantCulture) + "#");
        // {datefilter} is replaced only when the filter field parses as a date. Otherwise the
        // placeholder stays in the expression.
        if (propertyRowFilter.Contains("{datefilter}"))
        { 
         DateTime dt1;
         if (DateTime.TryParse(webPart.myField,out dt1))
         propertyRowFilter=propertyRowFilter.Replace("{datefilter}","#" + dt1.ToString("d", CultureInfo.InvariantCulture) + "#");
        }
        try
        {
          if (propertyRowFilter.Contains("{today+"))
         {
          int p=propertyRowFilter.IndexOf("{today+");
          int p2=propertyRowFilter.IndexOf("}",p+1);
          if (p2 > 0)
          {
           string s=propertyRowFilter.Substring(p+7,p2-p-7);
           if(webPart.trace)webPart.DebugLog+="<li>nbrDays="+s;
           short sd=Int16.Parse(s);
           propertyRowFilter=propertyRowFilter.Substring(0,p) + "#" + DateTime.Today.AddDays(sd).ToString("d", CultureInfo.InvariantCulture)+"#" + propertyRowFilter.Substring(p2+1);
          }
         }
          if (propertyRowFilter.Contains("{today-"))
         {
          int p=propertyRowFilter.IndexOf("{today-");
          int p2=propertyRowFilter.IndexOf("}",p+1);
          if (p2 > 0)
          {
           string s=propertyRowFilter.Substring(p+7,p2-p-7);
           if(webPart.trace)webPart.DebugLog+="<li>nbrDays="+s;
           short sd=Int16.Parse(s);
           propertyRowFilter=propertyRowFilter.Substring(0,p) + "#" + DateTime.Today.AddDays(-sd).ToString("d", CultureInfo.InvariantCulture)+"#" + propertyRowFilter.Substring(p2+1);
          }
         }
        }
        catch (System.Exception localE)
        {
         webPart.ErrorLog += "Property Filter Today Error:" + propertyRowFilter + "<br>" + localE.Message;
        }

        // {urlN} picks the Nth '/'-separated part of the request URL after "://". For
        // "host/sites/a/Pages/x.aspx", {url0} is host and {url2} is a.
        if (propertyRowFilter.Contains("{url"))
        {
        string curUrl= HttpContext.Current.Request.Url.AbsoluteUri;
        if (webPart.trace) webPart.DebugLog+="<li>Page URL="+pageUrl;
        int p=curUrl.IndexOf("://");
        if (p > 0) curUrl = curUrl.Substring(p + 3);
        string[] urlParts = curUrl.Split(new char[1] {'/'});
        for (int j = 0; j < urlParts.Length; j++)
        {
        propertyRowFilter=propertyRowFilter.Replace("{url" + j + "}", urlParts[j].Replace("'", "''"));
        }
        }

        // Remaining {name} placeholders are filled from query-string parameters with quotes
        // doubled and " OR " turned into "','". For example, IN ('{dept}') with dept=A OR B
        // becomes IN ('A','B').
        if (propertyRowFilter.Contains("{"))
        {
        foreach (string pKey in HttpContext.Current.Request.QueryString)
        {
         string pVal=HttpContext.Current.Request.QueryString[pKey];
         pVal=pVal.Replace("'","''");
         pVal=pVal.Replace(" OR ","','");
         propertyRowFilter=propertyRowFilter.Replace("{" + pKey + "}",pVal);
        }
        }
        }
        if (!string.IsNullOrEmpty(rowFilter))
        { rowFilter = "(" + rowFilter + ") AND (" + propertyRowFilter + ")"; }
        else rowFilter = propertyRowFilter;
        }
        if (webPart.trace) webPart.DebugLog+="<li>Property Filter="+rowFilter;

        // The combined search, KPI and property expression replaces any filter left on the view by
        // the KPI counting loop.
        if (!string.IsNullOrEmpty(rowFilter)) dataView.RowFilter = rowFilter;

    // Without explicit KPI filters, tiles are counted by matching each visible row's Status
    // exactly against the eight stati entries.
    if (webPart.kpiMode && string.IsNullOrEmpty(webPart.kpiFilters))
    {
        foreach (DataRowView row in dataView)
        {
         string status=row["Status"].ToString();
         for (int k3 = 0; k3 < 8; k3++)
         {
             if (status == webPart.stati[k3]) { webPart.statusTotals[k3]++; break; } 
         }
        }
    }


      if (dataView.Count == 0) webPart.noResults = true;

    // The footer goes into ErrorLog with {n} set to the visible row count and {url} set to the
    // page path.
    if (!string.IsNullOrEmpty(webPart.footer))
        {
            string msg = webPart.footer;
            msg = msg.Replace("{n}", dataView.Count.ToString());
            if (msg.Contains("{url}")) msg = msg.Replace("{url}", HttpContext.Current.Request.Url.AbsolutePath);
            if (webPart.kpiMode && string.IsNullOrEmpty(webPart.kpiFilters))
            webPart.ErrorLog += "<p class=AETRfooter style='clear:both'>" + msg + "</p>";
            else webPart.ErrorLog += "<p class=AETRfooter>" + msg + "</p>";
        }

           
         webPart.Grid.DataSource = dataView;
  
     // Rows matching the highlight expression, within the current filter, are looked up in a
     // separate view. Their RowID values go into rowIDs so the grid can mark them. The expression
     // uses the same placeholder rewriting as the property filter.
     if (!string.IsNullOrEmpty(webPart._HighlightFilter))
     {
              string hlfilter = webPart._HighlightFilter;
              hlfilter=hlfilter.Replace("PercentComplete","PercentComplete2");
              hlfilter=hlfilter.Replace("Created","Created2");
              hlfilter=hlfilter.Replace("Modified","Modified2");
              hlfilter=hlfilter.Replace("StartDate","StartDate2");
              hlfilter=hlfilter.Replace("DueDate","DueDate2");
              if (hlfilter.Contains("{"))
              {
              SPUser currentUser = null;
              try{
                 currentUser = SPContext.Current.Web.CurrentUser;
              if(currentUser!=null)
              {
               if (webPart.trace) webPart.DebugLog += "<li>CurrentUser=" + currentUser.Name + "|" + currentUser.LoginName;
               hlfilter=hlfilter.Replace("{username}",currentUser.Name.Replace("'", "''"));
               hlfilter = hlfilter.Replace("{uid}", currentUser.LoginName.Replace("'", "''"));
              }
              }catch(System.Exception localE){if(webPart.trace) webPart.DebugLog+="User Info Error: " + localE.Message;}
              hlfilter=hlfilter.Replace("{today}", "#" + DateTime.Today.ToString("d", CultureInfo.InvariantCulture) + "#");
              hlfilter=hlfilter.Replace("{filter}",webPart.myField);
              if (hlfilter.Contains("{datefilter}"))
              { 
                 DateTime dt1;
                 if (DateTime.TryParse(webPart.myField,out dt1))
                 hlfilter=hlfilter.Replace("{datefilter}","#" + dt1.ToString("d", CultureInfo.InvariantCulture) + "#");
              }
              try
              {
                if (hlfilter.Contains("{today+"))
               {
                int p=hlfilter.IndexOf("{today+");
                int p2=hlfilter.IndexOf("}",p+1);
                if (p2 > 0)
                {
                 string s=hlfilter.Substring(p+7,p2-p-7);
                 if(webPart.trace)webPart.DebugLog+="<li>nbrDays="+s;
                 short sd=Int16.Parse(s);
                 hlfilter=hlfilter.Substring(0,p) + "#" + DateTime.Today.AddDays(sd).ToString("d", CultureInfo.InvariantCulture)+"#" + hlfilter.Substring(p2+1);
                }
               }
                if (hlfilter.Contains("{today-"))
               {
                int p=hlfilter.IndexOf("{today-");
                int p2=hlfilter.IndexOf("}",p+1);
                if (p2 > 0)
                {
                 string s=hlfilter.Substring(p+7,p2-p-7);
                 if(webPart.trace)webPart.DebugLog+="<li>nbrDays="+s;
                 short sd=Int16.Parse(s);
                 hlfilter=hlfilter.Substring(0,p) + "#" + DateTime.Today.AddDays(-sd).ToString("d", CultureInfo.InvariantCulture)+"#" + hlfilter.Substring(p2+1);
                }
               }
              }
              catch (System.Exception localE)
              {
               webPart.ErrorLog += "Highlight Filter Today Error:" + hlfilter + "<br>" + localE.Message;
              }
              }
                if (!string.IsNullOrEmpty(rowFilter)) hlfilter = "(" + rowFilter+ ") AND (" + hlfilter + ")";

                if (webPart.trace) webPart.DebugLog += "<li>Highlight Filter="+hlfilter;
                DataView hdataView = new DataView(dataView.Table, hlfilter, dataView.Sort, dataView.RowStateFilter);
                hdataView.RowFilter = hlfilter;
                if (webPart.trace) webPart.DebugLog+="<br>Highlight filtered rows:"+hdataView.Count;
                foreach (DataRowView row in hdataView)
                {
                if (webPart.trace) webPart.DebugLog+="<br>Highlight index="; 
                int ind = int.Parse(row["RowID"].ToString());
                if (webPart.trace) webPart.DebugLog+=ind;
                webPart.rowIDs.Add(ind);
                }

                }

       if (webPart.trace) webPart.DebugLog+="<li>Databinding..";
      if (webPart.exportClicked)
      {
       // Exporting all rows turns off paging so Grid.Rows holds every filtered row, not just one
       // page.
       if (webPart.exportAllRows) webPart.Grid.AllowPaging = false;
      }
      try
      {
      webPart.Grid.DataBind();
      int columnOffset = 0;
      // When grouping, each data column sits one position further right in Grid.Columns. Columns
      // are hidden when their header starts with "!" or when hideGroupBy is set and they are the
      // group column.
      if (!string.IsNullOrEmpty(webPart.groupBy)) columnOffset=1;
      for (int k = 0; k < webPart.headers.Length; k++)
      {
      if (webPart.headers[k].StartsWith("!") || (!string.IsNullOrEmpty(webPart.groupBy) && webPart.hideGroupBy && (webPart.headers[k] == webPart.groupBy || webPart.columns[k] == webPart.groupBy))) webPart.Grid.Columns[k+columnOffset].Visible = false;
      }
      }

      catch (System.Exception localE)
      {
       webPart.ErrorLog += "<br>DataBind Error: " + localE.Message;
       if (webPart.trace) webPart.DebugLog+="<br>" + localE.StackTrace;
      }
      if (webPart.exportClicked)
      {
       try
       {
        string exportFormat = "csv";
        // The csvSep suffix selects the output. "/txt" changes the file extension. "/unicode"
        // writes UTF-16, and "/utf-8" writes text/csv with a UTF-8 byte-order mark. Both keep only
        // the first character as the separator. For example, ";/utf-8" exports with ";".
        if (webPart.csvSep.EndsWith("/txt")) 
        {
        exportFormat = "txt";
        webPart.csvSep = webPart.csvSep.Replace("/txt", "");
        }
        webPart.Context.Response.ClearContent();
        webPart.Context.Response.ClearHeaders();
        webPart.Context.Response.ContentType = "text/plain";
        webPart.Context.Response.AddHeader("content-disposition", "attachment;filename=Export_" + webPart.Title + "." + exportFormat);
        if (webPart.csvSep.EndsWith("/unicode")) 
        {
         webPart.csvSep = webPart.csvSep.Substring(0, 1);
         webPart.Context.Response.ContentEncoding = System.Text.Encoding.Unicode;
        }
        else if (webPart.csvSep.EndsWith("/utf-8")) 
        {
        webPart.csvSep = webPart.csvSep.Substring(0, 1);
        webPart.Context.Response.ContentType = "text/csv";
        webPart.Context.Response.ContentEncoding = System.Text.Encoding.UTF8;
        webPart.Context.Response.BinaryWrite(System.Text.Encoding.UTF8.GetPreamble());
        }
        else
         webPart.Context.Response.ContentEncoding = System.Text.Encoding.Default;
        // skipColumns runs parallel to Grid.Columns so the row loop leaves out the same Picture,
        // Edit and "!" columns as the header line.
        System.Collections.ArrayList skipColumns = new System.Collections.ArrayList();
        bool writtenCol = false;
              foreach (System.Web.UI.WebControls.DataControlField dcf in webPart.Grid.Columns)
                {
                 if (dcf.HeaderText != "Picture" && dcf.HeaderText != "Edit" && !dcf.HeaderText.StartsWith("!"))
                 {
                if (writtenCol) webPart.Context.Response.Write(webPart.csvSep);
                 webPart.Context.Response.Write (dcf.HeaderText);
                 writtenCol = true;
                 skipColumns.Add(false);
                 }
                 else 
                 {
                  skipColumns.Add(true);
                 }
                }
                webPart.Context.Response.Write("\n");
                string gridValue = "";
                foreach (System.Web.UI.WebControls.GridViewRow gvr in webPart.Grid.Rows)
                {
                writtenCol = false;
                 for (int k = 0; k < webPart.Grid.Columns.Count; k++)
                 {
                   if (!(bool)skipColumns[k])
                   {
                   if (writtenCol) webPart.Context.Response.Write(webPart.csvSep);
                   // Cells are turned back into text. The separator and "&nbsp" are removed, and
                   // line breaks become spaces. Numeric entities missing their ';' (such as
                   // "&#123") get one before HTML decoding. A lone ";" left over from "&nbsp;" is
                   // cleared, and tags are stripped.
                   gridValue = gvr.Cells[k].Text.Replace(webPart.csvSep, "");
                   gridValue =gridValue.Replace("&nbsp","");
                   gridValue =gridValue.Replace(System.Environment.NewLine, " ");
                   gridValue = gridValue.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                   gridValue =System.Text.RegularExpressions.Regex.Replace(gridValue,".*?(&#)+(\\d{3})+(?!;)","$&;");
                   gridValue = HttpUtility.HtmlDecode(gridValue);
                   if (gridValue == ";") gridValue = "";
                    if (gridValue.Contains("WebResource.axd?")) gridValue="";
                   if (gridValue.Contains("<") && gridValue.Contains(">"))
                   {
                    gridValue = System.Text.RegularExpressions.Regex.Replace(gridValue,"<[^>]*>", string.Empty);
                   }
                    if(gridValue.StartsWith(";;")) gridValue=gridValue.Substring(2);
                   webPart.Context.Response.Write (gridValue);
                   writtenCol = true;
                   }
                 }
        webPart.Context.Response.Write("\n");
                }
                // After flushing, output is suppressed and the request is completed, so the page
                // markup is not appended to the download.
                webPart.Context.Response.Flush();
                webPart.Context.Response.SuppressContent = true;
                webPart.Context.ApplicationInstance.CompleteRequest();
       }
       catch (System.Exception localE)
       {
        webPart.ErrorLog += "<br>Export Error: " + localE.Message;
        if (webPart.trace) webPart.DebugLog+="<li>" + localE.StackTrace;
       }
      }
     }
  }
 #endregion
  }
 }
}
