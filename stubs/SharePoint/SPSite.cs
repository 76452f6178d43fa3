// Stand-in for the SharePoint server object model (Microsoft.SharePoint): an in-memory site
// collection read from the web application's App_Data/site.xml on each request. Only the members
// that the web part calls. The file's shape:
//   <Site CurrentUser="Name" CurrentLogin="domain\login">
//     <Web Id="guid" Title="Root" Url="/" Logo="url">
//       <List Id="guid" Title="Tasks" Template="107" Folder="Tasks">
//         <Item ID="1" Title="..." AssignedTo="1;#Name" Readers="domain\login;..." />
//       </List>
//       <Web ...> subwebs </Web>
//     </Web>
//   </Site>
// Item attributes hold values as SharePoint stores them: users and lookups "id;#Value" (several
// users "1;#A;#2;#B"), dates "yyyy-MM-dd HH:mm:ss", numbers invariant, multi-choice ";#A;#B;#".
// Readers, when present, limits who may view the item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    [Flags]
    public enum SPBasePermissions : ulong { ViewListItems = 1 }

    public sealed class SPContext
    {
        SPContext(SPSite site, SPWeb web) { Site = site; Web = web; }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        /// <summary>One per request; the current web is the one whose URL the request path lies in.</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    SPSite site = new SPSite(http.Request.Url.AbsoluteUri);
                    context = new SPContext(site, site.OpenWeb());
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }

    public sealed class SPSite : IDisposable
    {
        readonly string path;
        internal readonly List<SPWeb> AllWebs = new List<SPWeb>();
        internal string BaseUrl;

        public SPSite(string requestUrl)
        {
            HttpContext http = HttpContext.Current;
            Uri uri = new Uri(http.Request.Url, requestUrl);
            BaseUrl = uri.GetLeftPart(UriPartial.Authority);
            path = uri.AbsolutePath;
            XElement root = XDocument.Load(http.Server.MapPath("~/App_Data/site.xml")).Root;
            CurrentUser = new SPUser((string)root.Attribute("CurrentUser"), (string)root.Attribute("CurrentLogin"));
            foreach (XElement web in root.Elements("Web"))
                RootWeb = Load(web, null);
        }

        SPWeb Load(XElement xml, SPWeb parent)
        {
            SPWeb web = new SPWeb(this, parent, xml);
            AllWebs.Add(web);
            foreach (XElement sub in xml.Elements("Web"))
                web.Webs.Add(Load(sub, web));
            return web;
        }

        internal SPUser CurrentUser;
        public SPWeb RootWeb { get; private set; }

        /// <summary>The web that the URL this site was opened with lies in.</summary>
        public SPWeb OpenWeb()
        {
            return WebAt(path);
        }

        public SPWeb OpenWeb(Guid id)
        {
            return AllWebs.First(w => w.ID == id);
        }

        internal SPWeb WebAt(string urlPath)
        {
            string p = urlPath.TrimEnd('/').ToLowerInvariant() + "/";
            return AllWebs.Where(w => p.StartsWith(w.ServerRelativeUrl.TrimEnd('/').ToLowerInvariant() + "/"))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        /// <summary>
        /// Does nothing here, whereas SharePoint's SPSite.Dispose releases the site's unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed partial class SPWeb : IDisposable
    {
        internal readonly List<SPWeb> Webs = new List<SPWeb>();
        internal readonly SPWeb Parent;

        internal SPWeb(SPSite site, SPWeb parent, XElement xml)
        {
            Site = site;
            Parent = parent;
            ID = new Guid((string)xml.Attribute("Id"));
            Title = (string)xml.Attribute("Title");
            ServerRelativeUrl = (string)xml.Attribute("Url") ?? "/";
            SiteLogoUrl = (string)xml.Attribute("Logo");
            Lists = new SPListCollection(xml.Elements("List").Select(l => new SPList(this, l)));
        }

        public Guid ID { get; private set; }
        public SPSite Site { get; private set; }
        public string Title { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string SiteLogoUrl { get; private set; }
        public string Url { get { return Site.BaseUrl + ServerRelativeUrl.TrimEnd('/'); } }
        /// <summary>
        /// Always 1033 here, whatever the web, whereas SharePoint gives the language the web was
        /// created with.
        /// </summary>
        public uint Language { get { return 1033; } }
        public SPUser CurrentUser { get { return Site.CurrentUser; } }
        public SPListCollection Lists { get; private set; }
        public SPRegionalSettings RegionalSettings { get; } = new SPRegionalSettings();

        /// <summary>The list whose folder the URL (absolute or server-relative) points into.</summary>
        public SPList GetList(string strUrl)
        {
            string p = new Uri(new Uri(Site.BaseUrl), strUrl).AbsolutePath.ToLowerInvariant().TrimEnd('/') + "/";
            foreach (SPWeb web in Site.AllWebs)
                foreach (SPList list in web.Lists)
                    if (p.StartsWith(list.RootFolderUrl.ToLowerInvariant() + "/"))
                        return list;
            throw new System.IO.FileNotFoundException("List not found: " + strUrl);
        }

        public void Dispose() { }
    }

    public sealed class SPRegionalSettings
    {
        public SPTimeZone TimeZone { get; } = new SPTimeZone();
    }

    public sealed class SPTimeZone
    {
        public DateTime LocalTimeToUTC(DateTime date)
        {
            // Converts from the server's local time zone, unlike SharePoint, which uses the time
            // zone in the web's regional settings.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        readonly List<SPList> lists;
        internal SPListCollection(IEnumerable<SPList> lists) { this.lists = lists.ToList(); }

        public SPList this[Guid id] { get { return lists.First(l => l.ID == id); } }
        public SPList this[string title] { get { return lists.First(l => l.Title == title); } }

        public IEnumerator<SPList> GetEnumerator() { return lists.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPList
    {
        internal readonly List<SPListItem> Items;
        internal readonly int Template;

        internal SPList(SPWeb web, XElement xml)
        {
            ParentWeb = web;
            ID = new Guid((string)xml.Attribute("Id"));
            Title = (string)xml.Attribute("Title");
            Template = (int)xml.Attribute("Template");
            RootFolder = new SPFolder((string)xml.Attribute("Folder") ?? Title.Replace(" ", ""));
            Items = xml.Elements("Item").Select(i => new SPListItem(web, i)).ToList();
            Forms = new SPFormCollection("Lists/" + RootFolder.Name);
        }

        internal string RootFolderUrl { get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/" + RootFolder.Name; } }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }
        public string DefaultViewUrl { get { return RootFolderUrl + "/AllItems.aspx"; } }

        public SPListItem GetItemById(int id)
        {
            return Items.First(i => i.ID == id);
        }
    }

    public sealed class SPFolder
    {
        internal SPFolder(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public sealed class SPFormCollection
    {
        readonly string folder;
        internal SPFormCollection(string folder) { this.folder = folder; }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                string page = type == PAGETYPE.PAGE_EDITFORM ? "EditForm.aspx" : type == PAGETYPE.PAGE_NEWFORM ? "NewForm.aspx" : "DispForm.aspx";
                return new SPForm(folder + "/" + page);
            }
        }
    }

    public sealed class SPForm
    {
        internal SPForm(string url) { Url = url; }
        /// <summary>Relative to the list's web, as "Lists/Tasks/DispForm.aspx".</summary>
        public string Url { get; private set; }
    }

    public sealed class SPListItem
    {
        internal readonly Dictionary<string, string> Values;

        internal SPListItem(SPWeb web, XElement xml)
        {
            Web = web;
            Values = xml.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
        }

        internal int ID { get { return int.Parse(Values["ID"]); } }
        public SPWeb Web { get; private set; }

        public object this[string fieldName]
        {
            get { string v; return Values.TryGetValue(fieldName, out v) ? v : null; }
        }

        /// <summary>
        /// Only a Readers attribute decides here, and the permissions mask is ignored; an item
        /// without that attribute is visible to everyone. SharePoint checks the mask against the
        /// item's role assignments.
        /// </summary>
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            string readers;
            if (!Values.TryGetValue("Readers", out readers)) return true;
            return user != null && readers.Split(';').Any(r => string.Equals(r.Trim(), user.LoginName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SPUser
    {
        internal SPUser(string name, string loginName) { Name = name; LoginName = loginName; }
        public string Name { get; private set; }
        public string LoginName { get; private set; }
    }

    public class SPFieldUserValue
    {
        internal SPFieldUserValue(string lookupValue) { LookupValue = lookupValue; }
        public string LookupValue { get; private set; }
    }

    /// <summary>The users of a value "1;#Alice;#2;#Bob".</summary>
    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length; i += 2)
                Add(new SPFieldUserValue(parts[i]));
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Runs the delegate as the current user, unlike SharePoint, which runs it under the
            // application pool identity.
            secureCode();
        }
    }

    public sealed class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string ViewFields { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
    }
}
