/*
 * Checks the search, property, CAML, connection and KPI filters by requesting test pages from the
 * site fixture passed to the constructor, then comparing the task titles TestSite.Titles reads
 * from each grid. Each postback goes through site.Post and starts from the page returned before
 * it. It carries an event target, an argument and optional form fields named as the part renders
 * its controls under the part id wp (wp$AETRwptbox0, wp$AETRwpcombo2, wp$AETRFilterButton), so
 * renaming those controls breaks these tests. The xUnit collection "site" keeps these tests from
 * running in parallel with the other classes that share that site.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AETaskRollup.Tests
{
    /// <summary>Search filter, property and highlight filters, the connection and the KPI tiles.</summary>
    [Collection("site")]
    public class FilterTests
    {
        readonly TestSite site;
        public FilterTests(TestSite site) { this.site = site; }

        [Fact]
        public void SearchFilterShowsNoGridUntilSubmittedThenJoinsWithAndOr()
        {
            var page = site.Get("/search.aspx");
            Assert.Empty(TestSite.Titles(page));
            // drop-downs are filled from the data, a multi-user value gives one entry per user
            Assert.Contains("<option selected=\"selected\" value=\"Not Completed\">Not Completed</option>", page.Text);
            Assert.Contains("<option value=\"Ann Lee\">Ann Lee</option>", page.Text);
            Assert.Contains("<option value=\"Ben Ross\">Ben Ross</option>", page.Text);
            // The Clear button calls the reset script with the part id and 0;
            // ResetScriptIsServedAsWebResource checks that this function is actually served.
            Assert.Contains("onclick='resetAETRfilter(\"wp\",0)' value='Clear'", page.Text);
            // (Title has o AND Status is not Completed) OR AssignedTo is Ben
            page = site.Post("/search.aspx", page, "", "", new Dictionary<string, string>
                { { "wp$AETRwptbox0", "o" }, { "wp$AETRwpcombo2", "Ben Ross" }, { "wp$AETRFilterButton", " Search " } });
            // Bravo and Foxtrot contain o and pass the default status; Charlie and Delta come in
            // only through the OR with Ben Ross, as the next post shows by emptying the user box.
            Assert.Equal(new[] { "Bravo", "Charlie", "Delta", "Foxtrot" }, TestSite.Titles(page));
            page = site.Post("/search.aspx", page, "", "", new Dictionary<string, string>
                { { "wp$AETRwptbox0", "o" }, { "wp$AETRwpcombo2", "" }, { "wp$AETRFilterButton", " Search " } });
            Assert.Equal(new[] { "Bravo", "Foxtrot" }, TestSite.Titles(page));
        }

        [Fact]
        public void WildcardsAndBracketsTypedInASearchBoxAreText()
        {
            // The box mixes * and [ with letters; no title contains that literal text, so a count
            // of 0 and no error show the characters were matched as text rather than as pattern
            // syntax or a broken expression.
            var page = site.Post("/search.aspx", site.Get("/search.aspx"), "", "", new Dictionary<string, string>
                { { "wp$AETRwptbox0", "a*[b" }, { "wp$AETRwpcombo2", "" }, { "wp$AETRFilterButton", " Search " } });
            Assert.DoesNotContain("Error", page.Text);
            Assert.Contains("Nbr. of Tasks found: 0", page.Text);
        }

        [Fact]
        public void ResetScriptIsServedAsWebResource()
        {
            var page = site.Get("/search.aspx");
            // The src attribute is HTML-encoded, so &amp; is turned back into & before the
            // request; otherwise the handler would get a different query.
            string url = Regex.Match(page.Text, "src=\"(/WebResource.axd[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
            var script = site.Get(url);
            Assert.Equal(200, script.Status);
            Assert.Contains("function resetAETRfilter(id, refresh)", script.Text);
        }

        [Fact]
        public void PresetsFillUidAndTodayPlusDaysWithComparison()
        {
            // AssignedTo LIKE '%ann%' (the signed-in login corp\ann) OR DueDate >= today + 5
            Assert.Equal(new[] { "Alpha", "Bravo", "Delta", "Foxtrot" }, TestSite.Titles(site.Get("/presets.aspx")));
        }

        [Fact]
        public void PropertyFilterExpandsPlaceholdersAndHighlightMarksRows()
        {
            var page = site.Get("/property.aspx");
            Assert.Equal(new[] { "Alpha", "Bravo" }, TestSite.Titles(page));
            // Exactly one row has the highlight style, and the next check pins it to Alpha, so
            // Bravo passes the filter without being marked.
            Assert.Single(Regex.Matches(page.Text, "<tr style=\"color:red;\">"));
            Assert.Matches("<tr style=\"color:red;\">\\s*<td><a [^>]*>Alpha<", page.Text);
        }

        [Fact]
        public void CamlPropertyFilterWithSecondExpression()
        {
            Assert.Equal(new[] { "Delta" }, TestSite.Titles(site.Get("/caml.aspx")));
        }

        [Fact]
        public void ConnectedFieldValueFillsFilter()
        {
            // Ben, passed in v, yields the same four titles as the search test's OR query with Ben
            // Ross.
            Assert.Equal(new[] { "Bravo", "Charlie", "Delta", "Foxtrot" }, TestSite.Titles(site.Get("/connection.aspx?v=Ben")));
        }

        [Fact]
        public void KpiTilesCountAndClickingOneFiltersTheGrid()
        {
            var page = site.Get("/kpi.aspx");
            // Each match captures the tile's postback argument, its label and its count, joined as
            // in "AETRKPI_0 Busy 2".
            var tiles = Regex.Matches(page.Text, "<div class=AETRkpi ONCLICK=\"javascript:__doPostBack\\('__Page', '(AETRKPI_\\d)'\\)[^>]*><p[^>]*>([^<]*)</p><p[^>]*>(\\d+)")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToList();
            Assert.Equal(new[] { "AETRKPI_0 Busy 2", "AETRKPI_1 Open 4" }, tiles);
            Assert.Equal(new[] { "Bravo", "Charlie", "Delta", "Foxtrot" }, TestSite.Titles(page));
            // Posting target __Page with the tile's argument is what the tile's onclick does; Busy
            // counted 2 and the grid now holds exactly those 2 rows, with the label as heading.
            page = site.Post("/kpi.aspx", page, "__Page", "AETRKPI_0");
            Assert.Equal(new[] { "Bravo", "Delta" }, TestSite.Titles(page));
            Assert.Contains("<h3>Busy</h3>", page.Text);
            // the choice stays on the next postback
            page = site.Post("/kpi.aspx", page, "", "");
            Assert.Equal(new[] { "Bravo", "Delta" }, TestSite.Titles(page));
        }

        [Fact]
        public void SearchFilterAloneWhenNoKpiTileIsChosen()
        {
            var page = site.Get("/kpisearch.aspx");
            // With no tile chosen the KPI part must add no condition that breaks the query, so
            // only the search filter's rows remain.
            Assert.DoesNotContain("Error", page.Text);
            Assert.Equal(new[] { "Bravo", "Foxtrot" }, TestSite.Titles(page));
        }
    }
}
