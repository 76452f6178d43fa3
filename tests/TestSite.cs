/*
 * Prepares a web application folder and serves requests to it in-process through AppHost. The
 * constructor must finish before any request: it copies the binaries into bin, writes site.xml
 * from the template with dates filled in, and removes stored personalization. Get sends a plain
 * GET. Post replays the form fields of a page returned earlier as a postback. Fields, Attribute
 * and Titles read HTML with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AETaskRollupHost;
using Xunit;

namespace AETaskRollup.Tests
{
    /// <summary>
    /// The test web application (site/ beside the tests) served in-process by the example's host:
    /// the part, the SharePoint stand-in and the host go into its bin/, and "{today+N}" in its
    /// site.xml becomes a date N days from today.
    /// </summary>
    public class TestSite
    {
        public readonly AppHost Host;
        public readonly string Folder;

        public TestSite()
        {
            string dir = Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            // The overwrite flag lets a repeated run replace copies left by an earlier one.
            foreach (string dll in new[] { "AETaskRollup.dll", "Microsoft.SharePoint.dll", "WebServer.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(dir, "bin", dll), true);
            string xml = File.ReadAllText(Path.Combine(dir, "App_Data", "site.template.xml"));
            // For example, "{today+3}" becomes the date three days ahead at 00:00:00, "{today-2}"
            // two days back, and "{today}" with no offset uses zero.
            xml = Regex.Replace(xml, @"\{today([+-]\d+)?\}", m => DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0).ToString("yyyy-MM-dd HH:mm:ss"));
            File.WriteAllText(Path.Combine(dir, "App_Data", "site.xml"), xml);
            // no part has been viewed yet: no personalization is stored
            File.Delete(Path.Combine(dir, "App_Data", "personalization.xml"));
            Host = AppHost.Create(dir);
        }

        public HostResponse Get(string path)
        {
            // Headers are passed as one flat array of alternating names and values.
            return Host.Process("GET", path, new[] { "User-Agent", "Mozilla/5.0 Chrome/120.0", "Host", "127.0.0.1" }, null);
        }

        /// <summary>A postback as a browser sends it: the page's hidden and text fields, the event target and argument.</summary>
        public HostResponse Post(string path, HostResponse page, string target, string argument, IDictionary<string, string> values = null)
        {
            // Starting from the page's own hidden fields sends its state back as a browser would.
            Dictionary<string, string> form = Fields(page.Text);
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            // Caller values are applied last, so they override page fields and even the event
            // target or argument.
            if (values != null)
                foreach (KeyValuePair<string, string> v in values) form[v.Key] = v.Value;
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> f in form)
                body.Append(body.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value));
            return Host.Process("POST", path, new[] { "User-Agent", "Mozilla/5.0 Chrome/120.0", "Host", "127.0.0.1", "Content-Type", "application/x-www-form-urlencoded" },
                Encoding.UTF8.GetBytes(body.ToString()));
        }

        static Dictionary<string, string> Fields(string html)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Only hidden and text inputs are kept, an input without a value sends an empty
            // string, and a later input with the same name overwrites an earlier one.
            foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                string name = Attribute(input.Value, "name");
                if (name != null && (type == "hidden" || type == "text"))
                    form[name] = Attribute(input.Value, "value") ?? "";
            }
            // The name must be the first attribute, and the selected option must be written
            // exactly as selected="selected" before value. If no option matches, an empty string
            // is sent.
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[WebUtility.HtmlDecode(select.Groups[1].Value)] = selected.Success ? WebUtility.HtmlDecode(selected.Groups[1].Value) : "";
            }
            return form;
        }

        static string Attribute(string tag, string name)
        {
            // Only double-quoted values are found, and they are HTML-decoded. Null signals that
            // the attribute is missing.
            Match m = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>The texts of the item title links, in grid order.</summary>
        public static List<string> Titles(HostResponse page)
        {
            List<string> titles = new List<string>();
            // Matches any link whose href has "Form.aspx?ID=" and digits, such as
            // DispForm.aspx?ID=1, and captures the text up to the next tag, so site and list links
            // are skipped.
            foreach (Match m in Regex.Matches(page.Text, @"Form\.aspx\?ID=\d+[^>]*>([^<]*)</a>"))
                titles.Add(WebUtility.HtmlDecode(m.Groups[1].Value));
            return titles;
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<TestSite>
    {
    }
}
