/*
 * Starts a site per test with settings and helper pages written in, then checks page caching and
 * settings persistence through HTTP responses and the files on disk. xUnit builds a new test class
 * instance for each test, so every test gets its own site copy and host process, removed again in
 * Dispose.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NVEngine.Tests
{
    /// <summary>
    /// Page cache on, requests from a real host name (the cache is off for the developers' own hosts).
    /// </summary>
    public class CacheTests : IDisposable
    {
        private const string Host = "www.example.com";
        private readonly Site site = new Site(s =>
        {
            s.Setting("UpdateSite", "http://127.0.0.1:9");
            s.Setting("cache", "20");
            s.Setting("RequestKeys", "lang");
            s.Setting("velocitycontextkeyvalue", "sitename;'Sample site',cache;(System.Boolean)true");
            // The template renders the current ticks, so two equal bodies mean the second came
            // from the cache.
            s.Write("template/clock.html", "<p>$now.Ticks</p>");
            // clear.aspx calls ClearCache when the query has an all parameter, otherwise
            // ClearNVCache, and answers "cleared".
            s.Write("clear.aspx", "<%@ Page Language=\"C#\" %><% if (Request.QueryString[\"all\"] != null) NVEngine.NVTempHelp.ClearCache(); else NVEngine.NVTempHelp.ClearNVCache(); %>cleared");
        });

        private string Clock(string cookie = null)
        {
            // Trimmed so whitespace around the rendered paragraph does not affect comparisons.
            return site.Get("/page.aspx?temp=clock.html", Host, cookie: cookie).Body.Trim();
        }

        [Fact]
        public void Job11_SecondRequestIsServedFromTheCacheUntilCleared()
        {
            // A developer's request from the local host first; the real host's page still stays
            // cached longer than the developers' few seconds.
            site.Get("/page.aspx?temp=clock.html");
            string first = Clock();
            Assert.Matches(@"<p>\d+</p>", first);
            // An equal body after five seconds shows the real host's cache outlives the
            // developers' short one.
            System.Threading.Thread.Sleep(5000);
            Assert.Equal(first, Clock());
            site.Get("/clear.aspx", Host);
            string fresh = Clock();
            Assert.NotEqual(first, fresh);

            // After editing the template, ClearNVCache alone still serves the old text; only a
            // prior ClearCache call lets the change show.
            site.Write("template/clock.html", "<p>changed $now.Ticks</p>");
            site.Get("/clear.aspx", Host);
            Assert.DoesNotContain("changed", Clock());
            site.Get("/clear.aspx?all=1", Host);
            site.Get("/clear.aspx", Host);
            Assert.Contains("changed", Clock());
        }

        [Fact]
        public void CacheKeyTakesTheRequestKeys()
        {
            // With RequestKeys set to lang, the cookie value joins the cache key: the same lang
            // gets the cached page, a different one is rendered anew.
            string english = Clock("lang=en");
            Assert.Equal(english, Clock("lang=en"));
            Assert.NotEqual(english, Clock("lang=fr"));
        }

        public void Dispose()
        {
            site.Dispose();
        }
    }

    /// <summary>
    /// Settings written by a page, read back by the page and after the site starts again.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly Site site = new Site(s =>
        {
            s.Setting("UpdateSite", "http://127.0.0.1:9");
            s.Setting("SiteName", "App site");
            // settings.aspx prints seven pipe-separated fields; with save in the query it first
            // saves a global, a mobile global and an app config value.
            s.Write("settings.aspx", "<%@ Page Language=\"C#\" %><%@ Import Namespace=\"NVEngine.Tools\" %><%"
                + " if (Request.QueryString[\"save\"] != null) { NewTools.SaveGlobal(\"SiteName\", \"Tom & Jerry\"); NewTools.SaveMobileGlobal(\"MobileTitle\", \"Saved phone\"); NewTools.SetAppWebConfig(\"SiteTitle\", \"Written title\"); }"
                + " NewTools.AddScript(\"/js/App.js\"); NewTools.AddStyle(\"/css/Site.css\");"
                + " Response.Write(NewTools.GetGlobal(\"SiteName\") + \"|\" + NewTools.GetAppWebConfig(\"SiteName\") + \"|\" + NewTools.GetMobileGlobal(\"MobileTitle\") + \"|\" + NewTools.GetAppWebConfig(\"SiteTitle\") + \"|\""
                + " + NewTools.GetScripts()[\"app\"].Url + \"|\" + NewTools.GetStyles()[\"site\"].Url + \"|\" + (NewTools.GetScripts() == null)); %>");
        });

        [Fact]
        public void Job13_SettingsAreWrittenAndReadBack()
        {
            // Before saving, GetGlobal and GetAppWebConfig return different SiteName values, and
            // SiteTitle is empty.
            Assert.Equal("Sample site|App site|||/js/App.js|/css/Site.css|True", site.Get("/settings.aspx").Body);
            Assert.Equal("Tom & Jerry|App site|Saved phone||/js/App.js|/css/Site.css|True", site.Get("/settings.aspx?save=1").Body);
            Assert.Contains("<add key=\"SiteTitle\" value=\"Written title\" />", site.Read("Config/Appsetting.config"));
            site.Restart();
            // SiteTitle shows in the page only after the restart, although the file already held
            // it.
            Assert.Equal("Tom & Jerry|App site|Saved phone|Written title|/js/App.js|/css/Site.css|True", site.Get("/settings.aspx").Body);
        }

        public void Dispose()
        {
            site.Dispose();
        }
    }
}
