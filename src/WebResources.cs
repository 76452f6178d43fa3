using System.Web.UI;

// The part's own files served through WebResource.axd.
[assembly: WebResource("AETaskRollupWebpart.reset.js", "text/javascript")]
[assembly: WebResource("AETaskRollupWebpart.priority_high.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.priority_normal.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.priority_low.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.priority_4.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.none.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.InProgress.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.completed.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.deferred.png", "image/png")]
[assembly: WebResource("AETaskRollupWebpart.waiting.gif", "image/gif")]
[assembly: WebResource("AETaskRollupWebpart.closed.gif", "image/gif")]
