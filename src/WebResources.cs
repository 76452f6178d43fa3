using System.Web.UI;

// The part's own files served through WebResource.axd.
[assembly: WebResource("AETaskRollupWebpart.reset.js", "text/javascript")]
