/*
 * Editor part that shows a fixed product notice, version text and a details link, followed by any
 * license text held in AETaskRollup.licenseInfo. It edits no properties.
 */
using System;
using System.Web.UI;
using System.Web;

using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using System.Security.Cryptography;

namespace AETaskRollupWebpart
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Task Rollup Web Part" +
                            "<br>&copy; 2024 <a href='http://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>VENDOR COMPANY</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.132</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5823' target=_blank>(Details..)</a>");
            // The license line is added only when licenseInfo is not the empty string. Its text is
            // written into the markup inside green font tags.
            if (AETaskRollup.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + AETaskRollup.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Left empty, so no web part values are loaded into this editor.
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Reports success even though no values are written back.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
