/*
 * Tests the site's self-update against a second site copied from the update server stub, along
 * with first-request setup for local and real hosts and the database tree triggers. UpdateFixture
 * builds both sites once for the whole UpdateTests class and captures every result of the first
 * request in its constructor, before any test sends a request that could change them.
 * FirstRequestTests and UpdateRuleTests build fresh sites for each test instead and dispose them
 * afterwards, the latter with its own fixed-answer update server.
 */
using System;
using System.IO;
using Xunit;

namespace NVEngine.Tests
{
    /// <summary>
    /// A site whose first request updates it from the update site stand-in, sets it up for a local
    /// host and compiles its ~/Config/*.cshtml helper. What the first request did is read before
    /// anything else is asked.
    /// </summary>
    public class UpdateFixture : IDisposable
    {
        /// <summary>
        /// The update server copy gets an extra file in its 1.20 package and a second service whose
        /// class name differs from its file name.
        /// </summary>
        public readonly Site Server = new Site(s =>
        {
            s.Write("packages/1.20/template/newdir/page.html", "<p>New folder</p>");
            s.Write("Other.asmx", "<%@ WebService Language=\"C#\" Class=\"Versions\" %>\n"
                + "public class Versions : System.Web.Services.WebService { [System.Web.Services.WebMethod] public string GetNextVersion(string site, string version) { return \"none after \" + version; } }");
        }, "stubs/UpdateServer");
        public readonly Site Site;
        /// <summary>
        /// Captured once in the constructor and shared by all tests of the class.
        /// </summary>
        public readonly string About, Changes, NewFolder, Backup, Robots, RobotsBackup, Settings, Log;
        public readonly bool License;

        public UpdateFixture()
        {
            // Built after Server so Server's URL can be written into UpdateSite; Dispose removes
            // it first.
            Site = new Site(s =>
            {
                s.Setting("UpdateSite", Server.Url(""));
                // The last-update stamp, after a prefix, is one day old in the format
                // yyyy.MM.dd_HH:mm:ss.
                s.Setting("automaticupdata", "av1.0," + DateTime.Now.AddDays(-1).ToString("yyyy.MM.dd_HH:mm:ss"));
                // The first line marks the helper with a name and a type; Job15 expects both in
                // Appsetting.config as greeter;Sample.Greeter.
                s.Write("Config/greeter.cshtml", "//[Tools(\"greeter\",\"Sample.Greeter\")]\nnamespace Sample { public class Greeter { public string Hello(string name) { return NVEngine.Tools.NewTools.Replace(\"Hi X\", \"x\", name); } } }");
                s.Write("template/hello.html", "<p>$greeter.Hello(\"Ann\")</p>");
                // ws.aspx calls GetNextVersion on the service named by the asmx parameter,
                // WebService.asmx by default, at the configured update site.
                s.Write("ws.aspx", "<%@ Page Language=\"C#\" %><%= NVEngine.Tools.CompileTools.InvokeWebService(NVEngine.Tools.NewTools.GetAppWebConfig(\"UpdateSite\") + \"/\" + (Request[\"asmx\"] ?? \"WebService.asmx\"), null, \"GetNextVersion\", new object[] { \"127.0.0.1,80,1.19\", \"1.19\" }, null) %>");
            });
            // This first request performs the update; everything after it only reads files.
            About = Site.Get("/about.html").Body;
            Changes = Site.Read("template/changes.html");
            // Null instead of an exception when the file is missing, so Job17 fails on its
            // assertion.
            NewFolder = File.Exists(Site.PathOf("template/newdir/page.html")) ? Site.Read("template/newdir/page.html") : null;
            // The backup may lie in any subfolder of Backup; it counts only if exactly one copy
            // exists, otherwise Backup stays null.
            string[] backups = Directory.GetFiles(Site.PathOf("Backup"), "about.html.bak", SearchOption.AllDirectories);
            Backup = backups.Length == 1 ? File.ReadAllText(backups[0]) : null;
            Robots = Site.Read("robots.txt");
            RobotsBackup = Site.Read("robots.txt.bak");
            Settings = Site.Read("Config/Appsetting.config");
            // Reads the first file in Log; an empty folder throws here, which fails the fixture
            // and with it every test of the class.
            Log = File.ReadAllText(Directory.GetFiles(Site.PathOf("Log"))[0]);
            License = File.Exists(Site.PathOf("license.txt"));
        }

        public void Dispose()
        {
            Site.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates UpdateFixture once and passes the same instance to every test of this class.
    /// </summary>
    public class UpdateTests : IClassFixture<UpdateFixture>
    {
        private readonly UpdateFixture update;

        public UpdateTests(UpdateFixture update)
        {
            this.update = update;
        }

        [Fact]
        public void Job16_WebServiceIsCalledThroughACompiledProxy()
        {
            string url = update.Server.Url("/WebService.asmx");
            // The stub's WebService.asmx answers this fixed line for version 1.19.
            Assert.Equal("1||/packages/1.20.zip||Update to version 1.20||1.20||1_20", update.Site.Get("/ws.aspx").Body);
            int hash = url.GetHashCode();
            // The proxy DLL is named from the URL's string hash: a negative hash h becomes -h +
            // 1000000, so -42 gives 1000042, and a non-negative hash is used as is.
            Assert.True(File.Exists(update.Site.PathOf("bin/Dynamic_WebService_" + (hash < 0 ? -hash + 1000000 : hash) + ".dll")));
            // A service whose WSDL name is not its file's name.
            Assert.Equal("none after 1.19", update.Site.Get("/ws.aspx?asmx=Other.asmx").Body);
            // Asked again after a restart, so the Other.asmx proxy must still work once the host
            // starts anew.
            update.Site.Restart();
            Assert.Equal("none after 1.19", update.Site.Get("/ws.aspx?asmx=Other.asmx").Body);
        }

        [Fact]
        public void Job17_FirstRequestUpdatesAndBacksUpTheFiles()
        {
            Assert.Contains("<p>About this site, version 1.20</p>", update.About);
            Assert.Contains("Changes in 1.20", update.Changes);
            Assert.Equal("<p>New folder</p>", update.NewFolder);
            // The backup holds about.html as it was before the update, trailing newline included.
            Assert.Equal("<p>About this site, version 1.19</p>\n", update.Backup);
            // Only the date part of the new stamp is compared, so the time written does not
            // matter.
            Assert.Contains("<add key=\"automaticupdata\" value=\"av1.0," + DateTime.Now.ToString("yyyy.MM.dd"), update.Settings);
            Assert.Contains("tbUpdateRecord", update.Log);
        }

        [Fact]
        public void Job15_CompiledHelperIsUsableInTemplates()
        {
            string body = update.Site.Get("/page.aspx?temp=hello.html").Body;
            // Up to three more requests are made while the body lacks the greeting, since the
            // helper may not be usable on the first one.
            for (int i = 0; i < 3 && !body.Contains("Hi Ann"); i++)
                body = update.Site.Get("/page.aspx?temp=hello.html").Body;
            Assert.Contains("<p>Hi Ann</p>", body);
            Assert.True(File.Exists(update.Site.PathOf("bin/Dynamic_Code.dll")));
            Assert.Contains("value=\"greeter;Sample.Greeter\"", update.Site.Read("Config/Appsetting.config"));
        }

        [Fact]
        public void Job18_FirstRequestSetsUpALocalSite()
        {
            // The settings keep CurVersion at 1.19 and gain mysql_init set to true.
            Assert.Contains("<add key=\"CurVersion\" value=\"1.19\" />", update.Settings);
            Assert.Contains("<add key=\"mysql_init\" value=\"true\" />", update.Settings);
            // The local site gets a disallow-all robots.txt, and the previous file is kept as
            // robots.txt.bak.
            Assert.Equal("User-agent: * \r\nDisallow: / ", update.Robots);
            Assert.Equal("User-agent: *\r\nDisallow: /Config/\r\n", update.RobotsBackup);
            // No license.txt is written for a local host, unlike the real-host case in
            // FirstRequestTests.
            Assert.False(update.License);
        }
    }

    /// <summary>
    /// The first request of a site reached under its real host name, on a database without the views
    /// and tree triggers.
    /// </summary>
    public class FirstRequestTests : IDisposable
    {
        private readonly Site site;

        public FirstRequestTests()
        {
            // The views and triggers are dropped before the site exists, so its first request must
            // create them again; this constructor runs before each test.
            Db.Execute("drop view if exists vw_news, vw_newscolumn");
            foreach (string action in new[] { "insert", "update", "delete" })
                Db.Execute("drop trigger if exists t_" + action + "_tree_after_on_tbnewscolumn");
            site = new Site(s =>
            {
                s.Setting("UpdateSite", "http://127.0.0.1:9");
                // A disallow-all robots.txt is written so the test can see the real-host request
                // replace it.
                s.Write("robots.txt", "User-agent: * \r\nDisallow: / ");
            });
        }

        [Fact]
        public void Job18_FirstRequestSetsUpARealSiteAndTheDatabase()
        {
            Assert.Contains("<h1>Sample site</h1>", site.Get("/index.html", "www.example.com").Body);
            string license = site.Read("license.txt");
            // The license must consist only of Base64 alphabet characters.
            Assert.Matches("^[A-Za-z0-9+/=]+$", license);
            Assert.StartsWith("User-agent: *\r\nDisallow: /Manager/", site.Read("robots.txt"));
            Assert.Contains("<add key=\"OverWriteRobots\" value=\"false\" />", site.Read("Config/Appsetting.config"));
            Assert.Equal(2L, Convert.ToInt64(Db.Scalar("select count(*) from information_schema.views where table_schema='nvsite' and table_name in ('vw_news','vw_newscolumn')")));
            Assert.Equal("tinyint", Db.Scalar("select data_type from information_schema.columns where table_schema='nvsite' and table_name='tbnews' and column_name='Enable'"));
            Assert.Equal(3L, Convert.ToInt64(Db.Scalar("select count(*) from information_schema.triggers where trigger_schema='nvsite' and event_object_table='tbnewscolumn'")));
        }

        [Fact]
        public void TreeTriggersRebuildTheLevels()
        {
            site.Get("/index.html", "www.example.com");
            Db.Execute("insert into tbnewscolumn (ParentID, Title) values (3, 'Talks')");
            Db.Execute("insert into tbnewscolumn (ParentID, Title) values (1, 'Fairs')");
            try
            {
                object id = Db.Scalar("select ID from tbnewscolumn where Title='Talks'");
                // Talks hangs under 3, which hangs under 1, so its level is 2 and its sid chains
                // four-digit padded ids from the root: with id 7 the sid is 0001,0003,0007.
                Assert.Equal(2, Convert.ToInt32(Db.Scalar("select level from tbtree where tbname='tbnewscolumn' and id=@p0", id)));
                Assert.Equal("0001,0003," + Convert.ToInt32(id).ToString("0000"), Db.Scalar("select sid from tbtree where tbname='tbnewscolumn' and id=@p0", id));
                Assert.Equal(0, Convert.ToInt32(Db.Scalar("select level from tbtree where tbname='tbnewscolumn' and id=1")));
                // The last child of a parent is marked └, the others ├.
                Assert.Equal("├└", Db.Scalar("select group_concat(pre2 order by id separator '') from tbtree where tbname='tbnewscolumn' and parentid=1"));
            }
            finally
            {
                // Cleanup sits in finally so the rows are deleted even when an assertion fails.
                Db.Execute("delete from tbnewscolumn where Title in ('Talks', 'Fairs')");
            }
            // Three rows must remain, which requires both inserted nodes to be gone from tbtree
            // after the deletes.
            Assert.Equal(3L, Convert.ToInt64(Db.Scalar("select count(*) from tbtree where tbname='tbnewscolumn'")));
        }

        public void Dispose()
        {
            site.Dispose();
        }
    }

    /// <summary>
    /// The updater's rules against an update site that answers a fixed list: a prefixed version and
    /// an entry with only four parts.
    /// </summary>
    public class UpdateRuleTests : IDisposable
    {
        /// <summary>
        /// The stub answers two entries separated by #$#, with fields split by ||: a five-part
        /// entry whose version carries the e_ prefix, and a four-part one.
        /// </summary>
        private readonly Site server = new Site(s => s.Write("WebService.asmx", "<%@ WebService Language=\"C#\" Class=\"WebService\" %>\n"
            + "public class WebService : System.Web.Services.WebService { [System.Web.Services.WebMethod] public string GetNextVersion(string site, string version) { return \"1||/e_1.30.zip||d||e_1.30||c#$#2||/short.zip||d||1.40#$#\"; } }"), "stubs/UpdateServer");
        private readonly Site site;
        /// <summary>
        /// Ten days old; UpdateWaitsForTheConfiguredDays expects the first request to leave it
        /// unchanged.
        /// </summary>
        private readonly string lastUpdate = "1.20," + DateTime.Now.AddDays(-10).ToString("yyyy.MM.dd_HH:mm:ss");

        public UpdateRuleTests()
        {
            site = new Site(s =>
            {
                s.Setting("UpdateSite", server.Url(""));
                s.Setting("UpdatePrefix", "e_");
                s.Setting("CurVersion", "1.19");
                s.Setting("automaticupdata", lastUpdate);
                // info.aspx prints the next versions known to an updater built with 1.0, that
                // updater's Version, and the Version of one built with 2.5.
                s.Write("info.aspx", "<%@ Page Language=\"C#\" %><% var low = new IXTEZO.Updata.AutomaticUpdata(\"1.0\"); %>"
                    + "<%= string.Join(\",\", low.NextVersion.ConvertAll(v => v.Version)) %>|<%= low.Version %>|<%= new IXTEZO.Updata.AutomaticUpdata(\"2.5\").Version %>");
            });
        }

        [Fact]
        public void VersionsArePrefixFreeShortEntriesSkippedAndNeverBelowTheSite()
        {
            // 1.30 arrives without its prefix and 1.40 from the short entry is missing; the 1.0
            // updater reports the site's 1.19, while 2.5 stays 2.5.
            Assert.Equal("1.30|1.19|2.5", site.Get("/info.aspx").Body);
        }

        [Fact]
        public void UpdateWaitsForTheConfiguredDays()
        {
            // The page still shows 1.19, so no update ran on this first request.
            Assert.Contains("version 1.19", site.Get("/about.html").Body);
            Assert.Contains("<add key=\"automaticupdata\" value=\"" + lastUpdate + "\" />", site.Read("Config/Appsetting.config"));
        }

        public void Dispose()
        {
            site.Dispose();
            server.Dispose();
        }
    }
}
