/*
 * Tests the branding page-info endpoints by sending requests through an HttpClient over the
 * in-process server from Program.CreateServer. Page-info routes take the form list/item/version,
 * and the cache key is "pageinfo" followed by those three parts joined by underscores. One test
 * reaches into MemoryCache.Default to show that a repeat request gets the cached object. The other
 * tests check the is-in-edit marker, per-site and per-item results, failures that must not be
 * cached, and day-first date parsing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Branding.BLL.Models;
using Newtonsoft.Json;
using Xunit;

namespace Meldevia365.Tests
{
    public class PageInfoTests
    {
        /// <summary>
        /// List id used as the first route segment and inside every cache key the tests check.
        /// </summary>
        private const string PagesList = "4d8a5b1e-6f2c-4e3a-9b7d-1c2e3f4a5b6c";
        /// <summary>
        /// Starts with '&amp;' because it is always appended after a query string that already has
        /// its '?'.
        /// </summary>
        private const string Site = "&SPHostUrl=https%3A%2F%2Fmeldevia.sharepoint.com%2Fsites%2Fintranet";
        /// <summary>
        /// The base address ends with '/', so relative paths such as "isinedit/..." are appended to
        /// it instead of replacing its last segment.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(Meldevia365.Web.Program.CreateServer()) { BaseAddress = new Uri("http://localhost/api/meldevia/branding/pageinfo/") };

        private async Task<PageInfo> GetPageInfo(string path, string webServerRelativeUrl = "%2Fsites%2Fintranet")
        {
            // GetStringAsync throws on a non-success status, so the tests that check an error
            // status call GetAsync directly instead.
            return JsonConvert.DeserializeObject<PageInfo>(await _client.GetStringAsync(path + "?webServerRelativeUrl=" + webServerRelativeUrl + Site));
        }

        [Fact]
        public async Task PageInfoTellsEveryFieldAndIsCached()
        {
            var response = await _client.GetAsync(PagesList + "/1/3.0?webServerRelativeUrl=%2Fsites%2Fintranet" + Site);
            Assert.True(response.Headers.CacheControl.Public);
            Assert.Equal(TimeSpan.FromDays(30), response.Headers.CacheControl.MaxAge);
            var pageInfo = JsonConvert.DeserializeObject<PageInfo>(await response.Content.ReadAsStringAsync());
            Assert.True(pageInfo.ShowPageinfo);
            Assert.Equal("Anna Berg", pageInfo.MeldeviaUser.DisplayName);
            Assert.Equal("https://meldevia.sharepoint.com/sites/intranet/_layouts/15/userphoto.aspx?size=M&accountname=anna.berg%40meldevia.com", pageInfo.MeldeviaUser.PictureUrl);
            Assert.Equal("Sara Holm", pageInfo.ContactPerson.DisplayName);
            Assert.Equal("jonas.lund@meldevia.com", pageInfo.Author.Email);
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), pageInfo.ModifiedDate);
            Assert.Equal(new DateTime(2026, 11, 20, 8, 0, 0), pageInfo.CreatedDate);
            Assert.Equal(new DateTime(2026, 11, 25), pageInfo.NewsDate);
            Assert.Equal(new DateTime(2027, 5, 31), pageInfo.AuditDate);
            Assert.Equal(new[] { "Onboarding", "Benefits" }, pageInfo.Terms);
            Assert.Equal("English", pageInfo.Language);
            Assert.Equal(new[] { "HR", "IT" }, pageInfo.Departments);
            Assert.Equal(new[] { "Oslo" }, pageInfo.Locations);

            ((PageInfo)MemoryCache.Default["pageinfo" + PagesList + "_1_3.0"]).Language = "from the cache";
            // The line above changed Language on the cached object itself. Getting that value back
            // shows the second request returned the cached instance rather than building a new
            // one.
            Assert.Equal("from the cache", (await GetPageInfo(PagesList + "/1/3.0")).Language);
        }

        [Fact]
        public async Task IsInEditAnswersTheTimeAndMarksThePage()
        {
            var before = DateTime.UtcNow;
            // The endpoint answers with the current UTC time, so the result must fall between the
            // clock reads taken before and after the call.
            var time = JsonConvert.DeserializeObject<DateTime>(await _client.GetStringAsync("isinedit/" + PagesList + "/1/3.0?module=Editor&pageUrl=%2Fsites%2Fintranet%2FSitePages%2FHome.aspx" + Site));
            Assert.InRange(time, before, DateTime.UtcNow);
            // The key holds the decoded page URL and the module name in lower case; the value
            // starts with list_item_version_.
            Assert.StartsWith(PagesList + "_1_3.0_", (string)MemoryCache.Default["PageInfoIsInEdit_/sites/intranet/SitePages/Home.aspx_wiz365module:editor"]);

            // An empty pageUrl must leave no entry for the module.
            await _client.GetStringAsync("isinedit/" + PagesList + "/1/3.0?module=NoPage&pageUrl=" + Site);
            Assert.DoesNotContain(MemoryCache.Default, entry => entry.Key.EndsWith("wiz365module:nopage"));
        }

        [Fact]
        public async Task PageInfoFollowsTheSiteFile()
        {
            // Item 2 has page info turned off, so no user is filled in.
            var hidden = await GetPageInfo(PagesList + "/2/3.0");
            Assert.False(hidden.ShowPageinfo);
            Assert.Null(hidden.MeldeviaUser);

            // A second list on another web, whose settings give different authors, departments and
            // locations, and no contact person.
            var news = await GetPageInfo("9e8d7c6b-5a4f-4e3d-8c2b-1a0f9e8d7c6b/1/3.0", "%2Fsites%2Fintranet%2Fnews");
            Assert.Equal("Anna Berg", news.Author.DisplayName);
            Assert.Null(news.ContactPerson);
            Assert.Equal(new[] { "Communications" }, news.Departments);
            Assert.Equal(new[] { "Bergen", "Oslo" }, news.Locations);

            // An unknown item gives a 500 error with no cache header, and nothing is cached for
            // it.
            var unknown = await _client.GetAsync(PagesList + "/99/3.0?webServerRelativeUrl=%2Fsites%2Fintranet" + Site);
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Null(unknown.Headers.CacheControl);
            Assert.False(MemoryCache.Default.Contains("pageinfo" + PagesList + "_99_3.0"));

            // A version of "undefined" still gets an answer, but that answer is never cached.
            Assert.True((await GetPageInfo(PagesList + "/1/undefined")).ShowPageinfo);
            Assert.False(MemoryCache.Default.Contains("pageinfo" + PagesList + "_1_undefined"));
        }

        [Fact]
        public void DatesAreReadDayFirst()
        {
            // Only day-first text parses; month-first text or text that is not a date gives null.
            Assert.Equal(new DateTime(2019, 12, 31), Meldevia365.BLL.Utilities.Utilities.DateTimeParseUtilities("31/12/2019", null));
            Assert.Null(Meldevia365.BLL.Utilities.Utilities.DateTimeParseUtilities("12/31/2019", null));
            Assert.Null(Meldevia365.BLL.Utilities.Utilities.DateTimeParseUtilities("undefined", null));
        }
    }
}
