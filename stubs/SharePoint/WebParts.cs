// Stand-in for the three System.Web web part types that Mono's System.Web lacks
// (WebPartManager, WebPartDisplayMode, ConnectionConsumerAttribute); only what the part calls.
using System;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>A page has a manager only when it places one; the part then finds it here.</summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        public WebPartDisplayMode DisplayMode { get; set; } = BrowseDisplayMode;

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
    }
}
