// Stand-in for SharePoint's farm and utility classes (Microsoft.SharePoint.Administration,
// Microsoft.SharePoint.Utilities): only the members the web part calls.
using System;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPFarm
    {
        public static SPFarm Local { get; } = new SPFarm();
        /// <summary>SharePoint 2013.</summary>
        public Version BuildVersion { get; } = new Version(15, 0, 5023, 1000);
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public enum IconSize { Size16, Size32 }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
    }

    public static class SPUtility
    {
        public static DateTime GetServerNow(SPWeb web) { return DateTime.Now; }

        /// <summary>SharePoint's English texts of the status resources in the "core" file.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            switch (source.Replace("$Resources:", ""))
            {
                case "Tasks_NotStarted": return "Not Started";
                case "Tasks_InProgress": return "In Progress";
                case "Tasks_Completed": return "Completed";
                case "Tasks_Deferred": return "Deferred";
                case "Tasks_Waiting": return "Waiting on someone else";
                case "Status_Active": return "Active";
                case "Status_Resolved": return "Resolved";
                case "Status_Closed": return "Closed";
            }
            return source;
        }

        /// <summary>The distance between two times in words, as "3 days ago".</summary>
        public static string TimeDeltaAsString(DateTime time1, DateTime time2)
        {
            TimeSpan ts = (time2 - time1).Duration();
            if (ts.TotalDays >= 1) return Plural((int)ts.TotalDays, "day") + " ago";
            if (ts.TotalHours >= 1) return Plural((int)ts.TotalHours, "hour") + " ago";
            return Plural((int)ts.TotalMinutes, "minute") + " ago";
        }

        static string Plural(int n, string unit) { return n + " " + unit + (n == 1 ? "" : "s"); }

        /// <summary>The icon file name for a document, by its extension.</summary>
        public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize size)
        {
            string ext = Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
            return ext.Length == 0 ? "icgen.gif" : "ic" + ext + ".gif";
        }
    }
}
