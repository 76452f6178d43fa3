/*
 * Checks how the part renders columns, totals, footer, print link, licence state, tool pane,
 * query-string tile mode, disabling, caching, options and trace. Most checks match exact HTML
 * fragments in the pages the shared site fixture serves. Row narrows an assertion to the cells of
 * one task. Two tests change files under site.Folder: the licence test edits the install date
 * stored in App_Data/personalization.xml, and the cache test swaps the signed-in user in
 * App_Data/site.xml and puts it back in a finally block. Every class in the "site" collection uses
 * those same files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AETaskRollup.Tests
{
    /// <summary>Column formats, totals and footer, print, licence and tool pane, tile mode, disabled, caching, options and trace.</summary>
    [Collection("site")]
    public class PartTests
    {
        readonly TestSite site;
        public PartTests(TestSite site) { this.site = site; }

        /// <summary>
        /// Returns the cells after the title cell of the first row whose link text is title, or an
        /// empty string when none matches. The title goes into the pattern unescaped, so it must
        /// hold no regex characters. Singleline lets .*? cross line breaks, and its laziness stops
        /// it at that row's own &lt;/tr&gt;.
        /// </summary>
        static string Row(string page, string title)
        {
            return Regex.Match(page, "<tr[^>]*>\\s*<td><a [^>]*>" + title + "</a></td>(.*?)</tr>", RegexOptions.Singleline).Groups[1].Value;
        }

        [Fact]
        public void ColumnFormatsRenderIconsBarsDaysCurrencyYesNoLinksAndHideColumns()
        {
            string page = site.Get("/formats.aspx").Text;
            string alpha = Row(page, "Alpha");
            Assert.Contains("<img src='/_layouts/15/images/AETaskRollupWebpart/completed.gif' border=0 title='Completed'>", alpha);
            // Alpha was due 10 days ago (see VerboseDatesAndDateFormats), hence -10 days
            // remaining.
            Assert.Contains("<td title=\"days remaining until due\" style=\"text-align:right;\">-10 </td>", alpha);
            Assert.Contains("width:100%;height:100%'>&nbsp;</div><div align=center style='color:#fff;", alpha);
            Assert.Contains("<td align=\"right\">$10.50</td><td>yes</td>", alpha);
            Assert.Contains("<td>Ann Lee, Ben Ross</td>", Row(page, "Bravo"));
            // past due: red and right-aligned; the header keeps its padding beside the alignment
            Assert.Contains("<td title=\"days remaining until due\" style=\"color:red;text-align:right;\">-1 </td>", Row(page, "Bravo"));
            Assert.Contains("style=\"padding-right:4px;text-align:right;white-space:nowrap;\"><a href=\"javascript:__doPostBack(&#39;wp$ctl00&#39;,&#39;Sort$DueDate&#39;)\">Due</a>", page);
            Assert.Contains("<td>no</td>", Row(page, "Bravo"));
            Assert.Contains("<td><a href='http://example.test/d'> Delta page</a></td>", Row(page, "Delta"));
            Assert.Contains("<img src='/_layouts/15/images/AETaskRollupWebpart/priority_high.gif' border=0 title='(1) High'>", alpha);
            Assert.Contains("showModalDialog({url:'/Lists/TasksA/NewForm.aspx', title:'Add new task', dialogReturnValueCallback:RefreshCallback})}tdql1();\" href=\"#\">New</a></td>", alpha);
            // "!Modified" is fetched but hidden
            Assert.DoesNotContain("Sort$Modified", page);
        }

        [Fact]
        public void ContributorMarkupStaysTextAndPopupLinksKeepTheirQuotes()
        {
            string page = site.Get("/popup.aspx").Text;
            Assert.Contains("<td>&lt;b&gt;bold&lt;/b&gt;</td>", Row(page, "Alpha"));
            Assert.Contains("showModalDialog({url:'http://example.test/c\\u0027x', title:'Details'})}tdql1();\" href=\"#\"> Charlie page</a>", Row(page, "Charlie"));
            Assert.Contains("showModalDialog({url:'http://example.test/\\&quot;f\\&quot;', title:'Details'})}tdql1();\" href=\"#\"> Foxtrot page</a>", Row(page, "Foxtrot"));
        }

        [Fact]
        public void VerboseDatesAndDateFormats()
        {
            string page = site.Get("/verbose.aspx").Text;
            // The expected date is computed from today, so the check holds on whatever day the
            // tests run.
            Assert.Contains("<td style=\"color:red;\">Yesterday</td><td>" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + "</td>", Row(page, "Bravo"));
            Assert.Contains("<td>Tomorrow</td>", Row(page, "Charlie"));
            Assert.Contains("<td>in 5 days</td>", Row(page, "Foxtrot"));
            Assert.Contains("<td style=\"color:red;\">10 days ago</td>", Row(page, "Alpha"));
        }

        [Fact]
        public void TotalsFooterRowAndFooterText()
        {
            string page = site.Get("/formats.aspx").Text;
            // The total sits in the seventh cell, after the label and five empty cells, so it
            // lines up under its own column.
            Assert.Matches("<tr class=\"AETRtotal\"[^>]*>\\s*<td>Total:</td>(<td>&nbsp;</td>){5}<td class=\"ms-vb2\" align=\"right\">\\$36.50</td>", page);
            Assert.Contains("<p class=AETRfooter>5 on /formats.aspx</p>", page);
            // A page with no rows still shows the count line, reading 0.
            Assert.Contains("<br>Nbr. of Tasks found: 0", site.Get("/empty.aspx").Text);
        }

        [Fact]
        public void PrintLinkAndScriptForTheGridContainer()
        {
            string page = site.Get("/formats.aspx").Text;
            // Captures the numeric suffix of the print function and the grid container id; the
            // next two checks require the same values in the container div and in the function's
            // definition.
            var link = Regex.Match(page, "<a ID='print' href='javascript:printTasks(\\d+)\\(\"(AETRgrid\\d+)\"\\);'><img [^>]*> Print me</a>");
            Assert.True(link.Success);
            Assert.Contains("<div id='" + link.Groups[2].Value + "'>", page);
            Assert.Contains("function printTasks" + link.Groups[1].Value + "(wpid)", page);
        }

        /// <summary>Moves the install date that the page's manager stored for the part the given days back.</summary>
        void MoveStoredInstallDate(int days)
        {
            // The date is read and written back in the invariant culture, so it parses the same
            // way both times. Replace swaps only the matched block for part wp on licence.aspx, so
            // no other stored part changes.
            string store = Path.Combine(site.Folder, "App_Data", "personalization.xml");
            string text = File.ReadAllText(store);
            Match date = Regex.Match(text, "<Part Page=\"~/licence.aspx\" ID=\"wp\">\\s*<Property Name=\"InstallDate\">([^<]*)<");
            Assert.True(date.Success);
            DateTime moved = DateTime.Parse(date.Groups[1].Value, CultureInfo.InvariantCulture).AddDays(-days);
            File.WriteAllText(store, text.Replace(date.Value, date.Value.Replace(date.Groups[1].Value, moved.ToString(CultureInfo.InvariantCulture))));
        }

        [Fact]
        public void LicenceEvaluationStartsOnFirstViewExpiresAndKeys()
        {
            // the first view starts the evaluation and the page's manager stores its install date
            Assert.Equal(5, TestSite.Titles(site.Get("/licence.aspx")).Count);
            string stored = File.ReadAllText(Path.Combine(site.Folder, "App_Data", "personalization.xml"));
            // Today's date must already be stored after this single view, so no other test may
            // request /licence.aspx before this one.
            Assert.Contains("<Property Name=\"InstallDate\">" + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), stored);
            // later views count from the stored date
            MoveStoredInstallDate(29);
            var page = site.Get("/licence.aspx");
            Assert.Equal(5, TestSite.Titles(page).Count);
            Assert.Contains("30 day Evaluation period: 1 days left", page.Text);
            // Two more days make 31: the evaluation has expired, the grid is empty and the page
            // says Evaluation Version.
            MoveStoredInstallDate(2);
            var expired = site.Get("/licence.aspx").Text;
            Assert.Contains("30 day Evaluation period has expired!", expired);
            Assert.DoesNotContain("days left", expired);
            Assert.Contains("Evaluation Version", expired);
            Assert.Empty(TestSite.Titles(site.Get("/licence.aspx")));
            // These two keys give two different messages, and neither restores the rows.
            var invalid = site.Get("/licence.aspx?key=AETR-9-1-2-3-4");
            Assert.Contains("Invalid License Key", invalid.Text);
            Assert.Empty(TestSite.Titles(invalid));
            Assert.Contains("License Key Error", site.Get("/licence.aspx?key=AETR-2-x").Text);
        }

        [Fact]
        public void ToolPaneShowsVersionAndEvaluationDaysLeft()
        {
            string page = site.Get("/toolpane.aspx").Text;
            Assert.Contains("Task Rollup Web Part", page);
            Assert.Contains("Version 1.0.132", page);
            // A part seen for the first time shows all 30 days.
            Assert.Contains("30 day Evaluation period: 30 days left", page);
        }

        [Fact]
        public void TileModeTakesItsSettingsFromTheQueryString()
        {
            // max=2 gives two rows per page, hence the Page$2 link, and footer=none removes the
            // footer paragraph.
            var page = site.Get("/rollup.aspx?wp=1&listtype=107&filter=open&max=2&template=Title;Status&sortby=Title&footer=none");
            Assert.Equal(new[] { "Bravo", "Charlie" }, TestSite.Titles(page));
            Assert.Contains("Page$2", page.Text);
            Assert.DoesNotContain("AETRfooter>", page.Text);
            Assert.Contains("Evaluation Version", page.Text);
            // {username} is filled in with the signed-in user, whose rows are Alpha and Bravo.
            page = site.Get("/rollup.aspx?wp=1&listtype=107&filter=AssignedTo={username}&template=Title&sortby=Title");
            Assert.Equal(new[] { "Alpha", "Bravo" }, TestSite.Titles(page));
            // ifr=7 makes the page address the element AEIF_7 in the parent window.
            Assert.Contains("window.parent.document.getElementById('AEIF_7')", site.Get("/rollup.aspx?ifr=7").Text);
        }

        [Fact]
        public void DisabledByQueryStringOrTitle()
        {
            // The query flag and a disabling title must both give no rows and no count line.
            foreach (var page in new[] { site.Get("/rollup.aspx?AEdisabled=1"), site.Get("/disabled.aspx") })
            {
                Assert.Empty(TestSite.Titles(page));
                Assert.DoesNotContain("Nbr. of Tasks", page.Text);
            }
        }

        [Fact]
        public void ResultsAreCachedUntilCacheZeroOrReload()
        {
            // The first request fills the cache, so the traced second request reads from it and
            // still has all 5 rows.
            site.Get("/cached.aspx");
            var page = site.Get("/cached.aspx?aetrace=1");
            Assert.Contains("fetching Data from cache", page.Text);
            Assert.Equal(5, TestSite.Titles(page).Count);
            // cache=0 skips the cache for this request.
            Assert.DoesNotContain("fetching Data from cache", site.Get("/cached.aspx?aetrace=1&cache=0").Text);
            // The Reload button also skips the cache, and the trace names the click.
            page = site.Post("/cached.aspx?aetrace=1", site.Get("/cached.aspx"), "", "", new System.Collections.Generic.Dictionary<string, string> { { "cached$AETRReloadButton", " Reload " } });
            Assert.Contains("ReloadButtonClicked", page.Text);
            Assert.DoesNotContain("fetching Data from cache", page.Text);
        }

        [Fact]
        public void CachedRowsAreTrimmedForEachUser()
        {
            // The current user written in site.xml decides which rows are readable, so changing it
            // here changes what the site serves.
            string xml = Path.Combine(site.Folder, "App_Data", "site.xml");
            string annSite = File.ReadAllText(xml);
            Assert.DoesNotContain("Echo", TestSite.Titles(site.Get("/cached.aspx")));
            try
            {
                // Echo is Ben's to read: he sees it while Ann's rows are cached
                File.WriteAllText(xml, annSite.Replace("CurrentUser=\"Ann Lee\" CurrentLogin=\"corp\\ann\"", "CurrentUser=\"Ben Ross\" CurrentLogin=\"corp\\ben\""));
                Assert.Contains("Echo", TestSite.Titles(site.Get("/cached.aspx")));
            }
            finally
            {
                // Restoring the file in finally keeps Ann as the signed-in user for the other
                // tests, even when the assertion fails.
                File.WriteAllText(xml, annSite);
            }
        }

        [Fact]
        public void OptionsAndTrace()
        {
            // One traced request shows the part's options: the wrapper class, the heading, the
            // extra style and the trace list, which is absent without aetrace.
            string page = site.Get("/cached.aspx?aetrace=1").Text;
            Assert.Contains("<div id=\"cached\" class=\"mine\">", page);
            Assert.Contains("<h2>Head</h2>", page);
            Assert.Contains("<style>.AETRfooter {margin:10px 0 0 0 !important;border-top:1px solid silver} .x{color:red}</style>", page);
            Assert.Contains("<ul style='font:8pt Consolas;", page);
            Assert.Contains("<li>Option wpclass=mine", page);
            Assert.DoesNotContain("<ul style='font:8pt Consolas;", site.Get("/cached.aspx").Text);
        }
    }
}
