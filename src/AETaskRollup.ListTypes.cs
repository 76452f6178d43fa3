/*
 * Nests a ListTypes enum in the AETaskRollup web part, naming five list kinds the rollup can tell
 * apart.
 */
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace AETaskRollupWebpart
{
    public partial class AETaskRollup : WebPart
    {

        /// <summary>
        /// With no explicit values, members count up from zero, so Tasks is 0 and Timeline is 4.
        /// </summary>
        public enum ListTypes
        {
            Tasks,
            Issues,
            Gantt,
            Custom,
            Timeline
        }
    }
}
