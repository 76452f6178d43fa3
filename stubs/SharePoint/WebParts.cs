// Stand-in for the three System.Web web part types that Mono's System.Web lacks
// (WebPartManager, WebPartDisplayMode, ConnectionConsumerAttribute); only what the part calls,
// and the manager keeps the parts' personalization as SharePoint's does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// A page has a manager only when it places one; the part then finds it here. It keeps the
    /// parts' personalization: the [Personalizable] property values of a part that changed in a
    /// request where the part called SetPersonalizationDirty, per page and part ID, in the web
    /// application's App_Data/personalization.xml. On later requests it applies them to the parts
    /// of its page after the markup's attributes (at InitComplete), so unchanged attributes stay
    /// the page's. A value that another request stored in the meantime is not overwritten.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        static readonly object storeLock = new object();
        readonly Dictionary<WebPart, Dictionary<string, string>> loaded = new Dictionary<WebPart, Dictionary<string, string>>();
        readonly List<WebPart> dirty = new List<WebPart>();

        public WebPartDisplayMode DisplayMode { get; set; } = BrowseDisplayMode;

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        /// <summary>What WebPart.SetPersonalizationDirty hands on: store this part's changes at the end of the request.</summary>
        public void SetPersonalizationDirty(WebPart part)
        {
            if (!dirty.Contains(part)) dirty.Add(part);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += delegate { ApplyPersonalization(); };
            Page.SaveStateComplete += delegate { SavePersonalization(); };
        }

        static string StorePath
        {
            get { return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "personalization.xml"); }
        }

        static XDocument LoadStore()
        {
            return File.Exists(StorePath) ? XDocument.Load(StorePath) : new XDocument(new XElement("Personalization"));
        }

        XElement StoredPart(XDocument store, WebPart part)
        {
            return store.Root.Elements("Part").FirstOrDefault(p => (string)p.Attribute("Page") == Page.AppRelativeVirtualPath && (string)p.Attribute("ID") == part.ID);
        }

        static IEnumerable<PropertyInfo> Personalizable(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.CanWrite && p.IsDefined(typeof(PersonalizableAttribute), true));
        }

        static IEnumerable<WebPart> Parts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is WebPart) yield return (WebPart)child;
                else foreach (WebPart part in Parts(child)) yield return part;
            }
        }

        void ApplyPersonalization()
        {
            XDocument store;
            lock (storeLock) store = LoadStore();
            foreach (WebPart part in Parts(Page))
            {
                XElement stored = StoredPart(store, part);
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach (PropertyInfo property in Personalizable(part))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
                    XElement value = stored == null ? null : stored.Elements("Property").FirstOrDefault(v => (string)v.Attribute("Name") == property.Name);
                    if (value != null)
                        property.SetValue(part, converter.ConvertFromInvariantString(value.Value), null);
                    values[property.Name] = converter.ConvertToInvariantString(property.GetValue(part, null));
                }
                loaded[part] = values;
            }
        }

        void SavePersonalization()
        {
            if (dirty.Count == 0) return;
            lock (storeLock)
            {
                XDocument store = LoadStore();
                foreach (WebPart part in dirty)
                {
                    XElement stored = StoredPart(store, part);
                    if (stored == null)
                        store.Root.Add(stored = new XElement("Part", new XAttribute("Page", Page.AppRelativeVirtualPath), new XAttribute("ID", part.ID)));
                    foreach (PropertyInfo property in Personalizable(part))
                    {
                        string now = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(part, null));
                        XElement value = stored.Elements("Property").FirstOrDefault(v => (string)v.Attribute("Name") == property.Name);
                        bool storedSinceLoad = value != null && value.Value != loaded[part][property.Name];
                        if (now == loaded[part][property.Name] || storedSinceLoad) continue;
                        if (value == null) stored.Add(new XElement("Property", new XAttribute("Name", property.Name), now));
                        else value.Value = now;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                store.Save(StorePath);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
    }
}
