/*
 * Sends real requests to the shared sample site and checks the rendered HTML, the status and the
 * redirect location. Render runs an inline template through render.aspx, and Count counts literal,
 * non-overlapping occurrences. Several tests change database rows and restore them in finally
 * blocks, which relies on the collection running its tests one after another.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace NVEngine.Tests
{
    /// <summary>
    /// Requests to the sample site: the page, the directives and the request start.
    /// </summary>
    [Collection("main site")]
    public class PageTests
    {
        private const string Phone = "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) Mobile/15E148";
        private readonly Site site;

        public PageTests(MainSite main)
        {
            site = main.Site;
        }

        private string Render(string template)
        {
            // The template is turned into UTF-8 Base64 and then URL-encoded, because Base64 can
            // contain +, / and =, which a raw query would mangle.
            return site.Get("/render.aspx?t=" + HttpUtility.UrlEncode(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(template)))).Body;
        }

        private static int Count(string text, string part)
        {
            // Regex.Escape makes part match literally, so characters such as $ or ( are not read
            // as pattern syntax.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void Job01_IndexRendersWithHeaderFooterAndSettings()
        {
            Answer answer = site.Get("/index.html");
            Assert.Equal(200, answer.Status);
            Assert.Contains("<title>Home - Sample site</title>", answer.Body);
            Assert.Contains("<div class=\"header\">", answer.Body);
            Assert.Contains("<p>Section: News. Domain: www.example.com. Year: 2026.</p>", answer.Body);
            // The year the server prints is checked against the test's own clock, so the two must
            // agree at run time.
            Assert.Contains("<p>Served in " + DateTime.Now.Year + " at /page.aspx</p>", answer.Body);
            Assert.Contains("<div class=\"footer\">&copy; 2026 Sample site</div>", answer.Body);
            Assert.EndsWith("</html>", answer.Body.Trim());
        }

        [Fact]
        public void Job01_ListsParametersAndStringsRender()
        {
            // temp takes a semicolon list of templates, each with its own query. who=Ann reaches
            // greet.html as a String.
            string list = site.Get("/page.aspx?temp=" + HttpUtility.UrlEncode("header.html;greet.html?who=Ann")).Body;
            Assert.Contains("<div class=\"header\">", list);
            Assert.Contains("<p>Hello Ann (String)</p>", list);
            Assert.Equal("<b>Sample site 2026</b>", Render("<b>$sitename $year</b>"));
            Assert.Equal("<p>Ann</p>", site.Get("/context.aspx").Body);
        }

        [Fact]
        public void Job02_ParsesTypesParametersAndScopesThem()
        {
            // part.html sees a as Int32 and b as Boolean from the query. Afterwards a and m are
            // gone and b has its outer value back, which gives [|outer|].
            string body = site.Get("/page.aspx?temp=parts.html").Body;
            Assert.Contains("<i>Int32 Boolean map</i>", body);
            Assert.Contains("[|outer|]", body);
        }

        [Fact]
        public void Job02_ParsesStopsAtTheDepthLimit()
        {
            Answer answer = site.Get("/page.aspx?temp=loop.html");
            Assert.Equal(200, answer.Status);
            // Each level emits one x, so 20 x's means the include stops after twenty levels while
            // the page still answers 200.
            Assert.Equal(20, Count(answer.Body, "x"));
        }

        [Fact]
        public void Job03_PagingShowsAPageOfRowsWithThePager()
        {
            // With 25 visible rows and 10 per page, page 1 holds News 25 down to News 16, and page
            // 3 holds the last 5, ending at News 1. Hidden and future rows never appear.
            string first = site.Get("/news.html").Body;
            Assert.Equal(10, Count(first, "<li>"));
            Assert.Contains("<li>News 25</li>", first);
            Assert.Contains("<li>News 16</li>", first);
            Assert.DoesNotContain("Hidden news", first);
            Assert.DoesNotContain("Future news", first);
            Assert.Contains("<a href=\"/news-2.html\">2</a>", first);
            string third = site.Get("/news-3.html").Body;
            Assert.Equal(5, Count(third, "<li>"));
            Assert.Contains("<li>News 1</li>", third);
            Assert.Contains("<span class=\"current\">3</span>", third);
        }

        [Fact]
        public void PagingLinksFollowTheAddressAndTheColumnType()
        {
            // Reached through page.aspx, the pager links keep that address form with the page in
            // the query. A column type instead gives links of the form /News/2.html.
            string aspx = site.Get("/page.aspx?temp=news.html&page=2").Body;
            Assert.Contains("<li>News 15</li>", aspx);
            Assert.Contains("<a href=\"/page.aspx?temp=news.html&page=3\">3</a>", aspx);
            string column = site.Get("/page.aspx?temp=" + HttpUtility.UrlEncode("pagecol.html?columntype=news")).Body;
            Assert.Contains("[News 25|Short description 25][News 24|Short description 24][News 23|Short description 23]", column);
            Assert.Contains("<a href=\"/News/2.html\">2</a>", column);
            // A phone's column type without its own field setting takes the phone's fields.
            Assert.Equal("[News 25][News 24]", Render("#set($isMobile = true)#set($columntype = \"help\")#paging($rows {\"tbname\": \"vw_news\", \"pagesize\": 2, \"otherfields\": \"Title\"})#foreach($r in $rows)[$r.Title]#end"));
        }

        [Fact]
        public void Job04_TabZipsListsIntoRows()
        {
            // The expected markup shows the lists zipped into rows by position, with the third
            // item having an empty link.
            Assert.Contains("<ul><li><a href=\"/index.html\">Home</a></li><li><a href=\"/news.html\">News</a></li><li><a href=\"\">About</a></li></ul>",
                site.Get("/page.aspx?temp=tab.html").Body);
        }

        [Fact]
        public void TabRowsFollowTheFirstListAndGoToTheNamedSlot()
        {
            // Lists split on ||. With as first there are two rows, [1x][2y]. With bs first there
            // are three rows, and the missing a prints empty, giving [z]. Rows go to $currows
            // unless a slot such as rows is named, and the final $!as prints empty after the
            // directive.
            Assert.Equal("[1x][2y]|[x1][y2][z]|", Render("#set($as = \"1||2\")#set($bs = \"x||y||z\")#tab(\"as,bs\")#foreach($r in $currows)[$r.a$r.b]#end|"
                + "#set($as = \"1||2\")#set($bs = \"x||y||z\")#tab(\"bs,as\" \"rows\")#foreach($r in $rows)[$r.b$r.a]#end|$!as"));
        }

        [Fact]
        public void Job05_CacheKeepsTheBlockPerListedVariable()
        {
            // The page is keyed by the part value: repeating part=a must give the identical page,
            // while part=b renders anew with a different long number.
            string first = site.Get("/page.aspx?temp=cache.html&part=a").Body;
            Assert.Contains("for part a", first);
            Assert.Equal(first, site.Get("/page.aspx?temp=cache.html&part=a").Body);
            string other = site.Get("/page.aspx?temp=cache.html&part=b").Body;
            Assert.Contains("for part b", other);
            Assert.NotEqual(Regex.Match(first, @"\d{10,}").Value, Regex.Match(other, @"\d{10,}").Value);
            // The block is keyed on $part and $who, so the ticks inside stay fixed for the same
            // part and change for another.
            const string vars = "#set($part = \"{0}\")#set($who = \"Ann\")#cache(\"vars\" 10 $part $who)<$now.Ticks>#end";
            string a = Render(string.Format(vars, "a"));
            Assert.Equal(a, Render(string.Format(vars, "a")));
            Assert.NotEqual(a, Render(string.Format(vars, "b")));
        }

        [Fact]
        public void Job06_ControlsRenderTheirBlocksWithData()
        {
            string body = site.Get("/page.aspx?temp=controls.html").Body;
            Assert.Contains("<p>Welcome to the sample site.</p>", body);
            Assert.Contains("<ul><li>News 25</li><li>News 24</li><li>News 23</li></ul>", body);
            // The home controls clear their variable after the block, so $!latest prints empty. An
            // unknown control name renders nothing.
            Assert.Contains("[]", Render("#nvcontrols(\"home\")[$!latest]"));
            Assert.Equal("", Render("#nvcontrols(\"nothing\")").Trim());
        }

        [Fact]
        public void Job07_UserControlRendersWithProperties()
        {
            Assert.Contains("<p class=\"hello\">Hello from a control x 3</p>", site.Get("/page.aspx?temp=usercontrol.html").Body);
        }

        [Fact]
        public void Job08_ExecuteRunsTheBlockAsAPage()
        {
            Assert.Contains("<p>Executed: 42</p>", site.Get("/page.aspx?temp=execute.html").Body);
        }

        [Fact]
        public void Job09_ExecutivesReadsFieldPropertyAndMethod()
        {
            string body = site.Get("/page.aspx?temp=executives.html").Body;
            Assert.Contains("<p>Field: .html</p>", body);
            Assert.Contains("<p>Property: www.example.com</p>", body);
            Assert.Contains("<p>Method: app.min</p>", body);
            // Math.Max(17, 42) gives 42. Compare with the later date first gives 1, so the literal
            // arguments reach the method as its parameter types.
            Assert.Equal("42|1", Render("#executives(\"System.Math.Max(17, 42)\")|#executives(\"System.DateTime.Compare(2024-01-01, 2023-01-01)\")"));
        }

        [Fact]
        public void Job10_RemoteTemplateRendersWithTheSiteContext()
        {
            // Both the template fetch and the HTTP fetch must fill $sitename from the site's own
            // context.
            Assert.Equal("<p>Remote for Sample site</p>|<p>Remote for Sample site</p>", site.Get("/remote.aspx").Body.Trim());
        }

        [Fact]
        public void Job12_RulesRewriteRedirectAndTransfer()
        {
            Answer redirect = site.Get("/home.html");
            Assert.Equal(302, redirect.Status);
            Assert.Equal("/index.html", redirect.Location);
            Assert.Contains("version 1.19", site.Get("/about.html").Body);
            Assert.Contains("<h1>Sample site</h1>", site.Get("/default.html").Body);
            Assert.Contains("<li>News 15</li>", site.Get("/news-2.html").Body);
            Answer away = site.Get("/redirect.html?" + MainSite.Encrypt("http://www.example.com/away"));
            Assert.Equal(302, away.Status);
            Assert.Equal("http://www.example.com/away", away.Location);
            Assert.Equal("http://www.example.org/w", site.Get("/redirect.html?" + MainSite.Encrypt("www.example.org/w")).Location);
            Assert.Contains("version 1.19", site.Get("/old/about.html").Body);
            Assert.Contains("<li>News 15</li>", site.Get("/old/news-2.html").Body);
            // Under /old/, the same page requested with a phone user agent comes back with phone
            // markup.
            Assert.Contains("class=\"phone\"", site.Get("/old/news-2.html", agent: Phone).Body);
        }

        [Fact]
        public void RewriteRulesPassPageQueryAndNotMatch()
        {
            // echo-3.html maps the 3 to page and keeps x=1, so echo.html prints [3|1].
            Assert.Equal("[3|1]", site.Get("/echo-3.html?x=1").Body.Trim());
            // phoneonly sets NotMatch on its phone target, so a desktop agent falls through to
            // 404. phoneany serves the phone template to any agent.
            Assert.Equal(404, site.Get("/phoneonly.html").Status);
            Assert.Contains("Sample phone site", site.Get("/phoneonly.html", agent: Phone).Body);
            Assert.Contains("Sample phone site", site.Get("/phoneany.html").Body);
            Assert.Equal(404, site.Get("/redirect.html?" + MainSite.Encrypt("ftp://www.example.com/file")).Status);
            // The rule's Mode is redirect, so the answer carries the target as its Location, with
            // the XML &amp; read back as &.
            Assert.Equal("/page.aspx?temp=echo.html&page=7", site.Get("/echoseven.html").Location);
        }

        [Fact]
        public void Job14_TemplateSqlAnswersRowsOrNone()
        {
            Assert.Equal("[News 25][News 24]", Render("#set($t = $nvcontrolstools.GetDataTable(\"select top 2 Title from tbnews where ShowTime < getdate() order by InputTime desc\"))#foreach($r in $t.Rows)[$r.Title]#end"));
            // A query on tbadmin and a query carrying delete both give an empty table rather than
            // an error.
            Assert.Equal("0|0", Render("$nvcontrolstools.GetDataTable(\"select * from tbadmin\").Rows.Count|$nvcontrolstools.GetDataTable(\"select * from tbnews where 1=(delete from tbnews)\").Rows.Count"));
        }

        [Fact]
        public void TemplateSqlResultsComeFromTheCache()
        {
            const string query = "#foreach($r in $nvcontrolstools.GetDataTable(\"select Title from tbnews where ID=1\", {0}).Rows)$r.Title#end";
            // The second GetDataTable argument chooses the cache: true reads the cached rows and
            // false goes to the database.
            string before = Render(string.Format(query, "true"));
            try
            {
                Db.Execute("update tbnews set Title='Renamed' where ID=1");
                Assert.Equal(before, Render(string.Format(query, "true")));
                Assert.Equal("Renamed", Render(string.Format(query, "false")));
            }
            finally
            {
                // The old title goes back through @p0, so a failing assertion still leaves the row
                // as the other tests expect it.
                Db.Execute("update tbnews set Title=@p0 where ID=1", before);
            }
        }

        [Fact]
        public void TemplateSqlCacheDropsTheOldestQueries()
        {
            // MaxCacheData is 20: a query cached when 20 are held drops the oldest 15.
            const string queries = "#foreach($i in [{0}])#foreach($r in $nvcontrolstools.GetDataTable(\"select Title from tbnews where ID=2 and $i=$i\", true).Rows)$r.Title#end|#end";
            // The $i=$i term makes each of the 21 queries distinct text. Caching the 21st when 20
            // are held drops queries 1 to 15. After the rename, query 1 therefore reads Renamed
            // while query 21 still gives the cached News 2.
            Assert.Equal(string.Concat(System.Linq.Enumerable.Repeat("News 2|", 21)), Render(string.Format(queries, string.Join(",", System.Linq.Enumerable.Range(1, 21)))));
            try
            {
                Db.Execute("update tbnews set Title='Renamed' where ID=2");
                Assert.Equal("Renamed|News 2|", Render(string.Format(queries, "1,21")));
            }
            finally
            {
                Db.Execute("update tbnews set Title='News 2' where ID=2");
            }
        }

        [Fact]
        public void Job19_XmlRecordsAreSavedListedAndDeleted()
        {
            // xml.aspx, read from xml.aspx.txt, prints one line of results from saving, listing
            // and deleting records, and the whole line must match.
            Assert.Equal("ids=3,5 entity=A2 list=2 table=2 first=B select=1 last=A2 all=2 unnamed=True deleted=True left=2 cut=0,True", site.Get("/xml.aspx").Body.Trim());
        }

        [Fact]
        public void Job20_PhonesGetThePhoneTemplatesAndPageSizes()
        {
            string home = site.Get("/index.html", agent: Phone).Body;
            Assert.Contains("<body class=\"phone\">", home);
            Assert.Contains("<h1>Sample phone site</h1>", home);
            string news = site.Get("/news.html", agent: Phone).Body;
            // Phones get 5 rows per page, so page 2 begins at News 20, after News 25 to 21 on page
            // 1.
            Assert.Equal(5, Count(news, "<li>"));
            Assert.Contains("<a href=\"/news-2.html\">2</a>", news);
            Assert.Contains("<li>News 20</li>", site.Get("/news-2.html", agent: Phone).Body);
        }

        [Theory]
        [InlineData("m.example.com", true)]
        [InlineData("wap.example.com", true)]
        [InlineData("www.example.com", false)]
        [InlineData("mobile.example.org", false)]
        public void PhoneSiteIsKnownByItsDomains(string host, bool phone)
        {
            // The host is sent as the request's Host. The m. and wap. names of the site's domain
            // mark a phone, while a mobile. name on another domain does not.
            Assert.Equal(phone, site.Get("/index.html", host).Body.Contains("class=\"phone\""));
        }
    }
}
