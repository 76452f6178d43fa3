/*
 * Checks sorting, paging, grouping and CSV export of the rollup grid by posting the same event
 * target and arguments that a browser's __doPostBack would send. GridTarget is the grid's unique
 * id inside the part wp, and Sort$field and Page$n are the GridView command arguments for a header
 * click and a pager link. Each postback starts from the page returned before it, so the sort
 * direction and page index carry across the calls within one test. The titles are read back with
 * TestSite.Titles and compared in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AETaskRollup.Tests
{
    /// <summary>Sorting, paging, grouping and export of the grid, through postbacks as a browser sends them.</summary>
    [Collection("site")]
    public class GridTests
    {
        const string GridTarget = "wp$ctl00";
        readonly TestSite site;
        public GridTests(TestSite site) { this.site = site; }

        [Fact]
        public void HeaderClickSortsAndASecondClickReverses()
        {
            var page = site.Get("/rollup.aspx");
            page = site.Post("/rollup.aspx", page, GridTarget, "Sort$DueDate");
            Assert.Equal(new[] { "Alpha", "Bravo", "Charlie", "Foxtrot", "Delta" }, TestSite.Titles(page));
            page = site.Post("/rollup.aspx", page, GridTarget, "Sort$DueDate");
            Assert.Equal(new[] { "Delta", "Foxtrot", "Charlie", "Bravo", "Alpha" }, TestSite.Titles(page));
            // another column starts ascending again
            page = site.Post("/rollup.aspx", page, GridTarget, "Sort$AssignedTo");
            Assert.Equal("Alpha", TestSite.Titles(page).First());
        }

        [Fact]
        public void SortByTakesSeveralColumnsAndDesc()
        {
            Assert.Equal(new[] { "Delta", "Alpha", "Foxtrot", "Bravo", "Charlie" }, TestSite.Titles(site.Get("/sortby.aspx")));
        }

        [Fact]
        public void PagingKeepsTheSort()
        {
            var page = site.Get("/paged.aspx");
            // paged.aspx shows two rows per page.
            Assert.Equal(new[] { "Alpha", "Bravo" }, TestSite.Titles(page));
            page = site.Post("/paged.aspx", page, GridTarget, "Sort$DueDate");
            page = site.Post("/paged.aspx", page, GridTarget, "Sort$DueDate");
            Assert.Equal(new[] { "Delta", "Foxtrot" }, TestSite.Titles(page));
            page = site.Post("/paged.aspx", page, GridTarget, "Page$2");
            // Rows 3 and 4 of the descending order Delta, Foxtrot, Charlie, Bravo, Alpha are
            // Charlie and Bravo, so the reversed sort held across the page change.
            Assert.Equal(new[] { "Charlie", "Bravo" }, TestSite.Titles(page));
        }

        [Fact]
        public void GroupHeadersShowTheDisplayNameAndTheLookupText()
        {
            var page = site.Get("/grouped.aspx");
            // Captures the text after each group header's expand/collapse anchor; the first group
            // has an empty value, so its text ends at "Stage : ".
            var headers = Regex.Matches(page.Text, "<tr class=\"ms-gb\"[^>]*><td[^>]*><a [^>]*title=\"expand/collapse\"[^>]*>.*?</a> ([^<]*)</td>")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "Stage : ", "Stage : Build", "Stage : Done" }, headers);
            Assert.Equal(new[] { "Delta", "Foxtrot", "Bravo", "Charlie", "Alpha" }, TestSite.Titles(page));
            // the leading group column lines up: the hidden Phase column is the fourth cell
            Assert.Contains("<td>&nbsp;</td><td><a href='/Lists/TasksA/DispForm.aspx?ID=1", page.Text);
            // This script appends each group's row count in parentheses to the first cell of its
            // header.
            Assert.Contains("rows[i].children[0].innerHTML += ' <span dir=ltr>(' + count + ')</span>'", page.Text);
            // CollapseGroups: Chrome has no fireEvent, the script clicks the anchors
            Assert.Contains("if (aeRows[i].title.toLowerCase() == 'expand/collapse') aeRows[i].dispatchEvent(new MouseEvent('click'));", page.Text);
        }

        [Fact]
        public void SuppressAndGroupByQueryStringChangeTheGroups()
        {
            var page = site.Get("/rollup.aspx?groupby=AssignedTo");
            // one row per assignee of a multi-user item: Bravo is in both groups, the copy as complete as the row
            var bravo = Regex.Matches(page.Text, ">Bravo</a></td>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, bravo.Count);
            // Equal cell text after the title shows the second copy is a full row, not a reduced
            // one; the next check finds the site link in it.
            Assert.Equal(bravo[0], bravo[1]);
            Assert.Contains("<a href='/' title='go to the Site..'>Root</a>", bravo[1]);
            Assert.Contains("AssignedTo : Ann Lee</td>", page.Text);
            // With /suppress the header shows only the value Build, without the "Stage : " label
            // that grouped.aspx shows.
            page = site.Get("/grouped.aspx?groupby=Phase/suppress");
            Assert.Contains("</a> Build</td>", page.Text);
        }

        [Fact]
        public void ExportDownloadsTheHeaderAndAllRowsAsCsv()
        {
            var page = site.Get("/export.aspx");
            // The export button's event target returns the file itself rather than a page.
            var csv = site.Post("/export.aspx", page, "wp$ExportButtonwp", "");
            Assert.Equal("attachment;filename=Export_Report.csv", csv.Header("content-disposition"));
            // EF BB BF is the UTF-8 byte order mark; the text is decoded after skipping these 3
            // bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, csv.Body.Take(3).ToArray());
            // Fields are separated by ';' and lines end with a bare \n, and the header row holds
            // the column names. All five rows appear in the file.
            Assert.Equal("Title;Status;Priority\nAlpha;Completed;(1) High\nBravo;In Progress;(2) Normal\nCharlie;Not Started;(3) Low\n"
                + "Delta;In Progress;(1) High\nFoxtrot;Waiting on someone else;(2) Normal\n", Encoding.UTF8.GetString(csv.Body, 3, csv.Body.Length - 3));
        }
    }
}
