using System.Collections;
using System.Data;
using Microsoft.SharePoint;

namespace AETaskRollupWebpart
{
    /// <summary>
    /// Grouping state that OnPreRender hands to the rollup: the part being rendered and whether the
    /// group header rows name the group field ("/suppress" turns that off).
    /// </summary>
    internal class GroupFieldContext
    {
        public AETaskRollup Rollup;
        public bool displayGroupFieldName;
    }

    public partial class AETaskRollup
    {
        /// <summary>
        /// The query and its surroundings, set by OnPreRender and read by BuildRollup.
        /// </summary>
        private sealed partial class RollupBuilder
        {
            public GroupFieldContext GroupState;
            public SPSite mySite;
            public string taskSite;
            public SPSiteDataQuery query;
            public bool hasIncludes;
            public string[] includes;
            public string customUserColumn;
            public string propertyFilter;
            public string pageUrl;
            public string referrerUrl;
            public bool showEditForm;
            /// <summary>"parentUrl/list title" of every row taken so far, for itemsperlist.</summary>
            public ArrayList rowListNames;
            public int count;
            public DataTable dt;
            public DataView dataView;
        }
    }
}
