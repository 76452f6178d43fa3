/*
 * Requests the rollup page from the shared in-process test site and checks that it lists the task
 * items gathered across the site collection, along with links to each item, its site and its list,
 * the assigned users and the item count.
 */
using System.Collections.Generic;
using Xunit;

namespace AETaskRollup.Tests
{
    /// <summary>
    /// Every class in the "site" collection shares one TestSite instance, so the site folder is
    /// prepared only once.
    /// </summary>
    [Collection("site")]
    public class RollupTests
    {
        readonly TestSite site;
        public RollupTests(TestSite site) { this.site = site; }

        [Fact]
        public void RollsUpTheTaskListsOfTheSiteCollection()
        {
            var page = site.Get("/rollup.aspx");
            Assert.Equal(200, page.Status);
            // Echo is hidden from the current user (checkaccess), Crash lives in an issues list.
            Assert.Equal(new List<string> { "Alpha", "Bravo", "Charlie", "Delta", "Foxtrot" }, TestSite.Titles(page));
            Assert.Contains("<a href='/sub/Lists/TasksC/DispForm.aspx?ID=1&Source=", page.Text);
            Assert.Contains("<a href='/sub' title='go to the Site..'>Sub</a>", page.Text);
            Assert.Contains("<a href='/' title='go to the Site..'>Root</a>", page.Text);
            Assert.Contains("title='go to Task List..' target=_top>Tasks B</a>", page.Text);
            Assert.Contains("Ann Lee, Ben Ross", page.Text);
            // The count matches the five titles listed above.
            Assert.Contains("Nbr. of Tasks found: 5", page.Text);
        }
    }
}
