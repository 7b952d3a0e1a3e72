/*
 * Builds the one site that the request tests share. The Site is created with Prepare, which writes
 * extra templates, pages, rewrite rules and settings into it. xUnit hands the same MainSite to
 * every class in the "main site" collection and disposes it after them. Encrypt produces redirect
 * targets in the form the site decodes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NVEngine.Tests
{
    /// <summary>
    /// The sample site as shipped, plus the templates, pages and rules the request tests add.
    /// </summary>
    public class MainSite : IDisposable
    {
        public readonly Site Site = new Site(Prepare);

        private static void Prepare(Site site)
        {
            site.Setting("UpdateSite", "http://127.0.0.1:9");
            // Renders whatever template the t query value carries as UTF-8 in Base64.
            // PageTests.Render builds that value, so any template can be tried without writing a
            // file.
            site.Write("render.aspx", "<%@ Page Language=\"C#\" %><%= NVEngine.NVTempHelp.LoadNVTempByString(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Request.QueryString[\"t\"]))) %>");
            site.Write("template/greet.html", "<p>Hello $who ($who.GetType().Name)</p>");
            // Sets b, includes part.html with a and b given in its query and m given in a map,
            // then prints all three to show which values survive the include.
            site.Write("template/parts.html", "#set($b = \"outer\")\n#parses(\"part.html?a=5&b=true\" {\"m\": \"map\"})\n[$!a|$b|$!m]");
            site.Write("template/part.html", "<i>$a.GetType().Name $b.GetType().Name $m</i>");
            // The template includes itself, so only a depth limit ends it.
            site.Write("template/loop.html", "x#parses(\"loop.html\")");
            site.Write("template/pagecol.html", "#paging($rows {\"autorewrite\": false, \"pagesize\": 3, \"fields\": \"ID,Title\", \"otherfields\": \"id,ShortDesc,title\"})#foreach($r in $rows)[$r.Title|$r.ShortDesc]#end $!pageSplit");
            site.Write("template/echo.html", "[$!request.page|$!request.x]");
            site.Write("remote.txt", "<p>Remote for $sitename</p>");
            // The address is built from the request's own port, so both calls fetch remote.txt
            // from this same server. The two results are joined by a bar.
            site.Write("remote.aspx", "<%@ Page Language=\"C#\" %><% string url = \"http://127.0.0.1:\" + Request.Url.Port + \"/remote.txt\"; %>"
                + "<%= NVEngine.NVTempHelp.GetHtmlByTemp(url, NVEngine.NVTempHelp.GetVelocityContext()) %>|<%= NVEngine.NVTempHelp.GetHtmlByHttp(url, NVEngine.NVTempHelp.GetVelocityContext()) %>");
            // Extra rules are spliced in before the closing Rewrites tag. The ampersand is written
            // as &amp; because the file is XML.
            string rules = site.Read("Config/URLOverride.config").Replace("</Rewrites>",
                "<Rewrite><Url>/echo.html</Url><PcTo><Url>/page.aspx?temp=echo.html</Url></PcTo></Rewrite>"
                + "<Rewrite><Url>/phoneonly.html</Url><McTo><Url>/page.aspx?temp=M_index.html</Url><NotMatch>true</NotMatch></McTo></Rewrite>"
                + "<Rewrite><Url>/phoneany.html</Url><McTo><Url>/page.aspx?temp=M_index.html</Url></McTo></Rewrite>"
                + "<Rewrite><Url>/echoseven.html</Url><PcTo><Url>/page.aspx?temp=echo.html&amp;page=7</Url><Mode>redirect</Mode></PcTo></Rewrite></Rewrites>");
            site.Write("Config/URLOverride.config", rules);
            // The phone settings name an enum type under a key the site's settings use as well.
            site.Write("Mobile/Config/Mobile.config", site.Read("Mobile/Config/Mobile.config").Replace("</configs>",
                "<config key=\"velocitycontextset\">columns;IXTEZO.Web.API.ColumnType</config></configs>"));
            site.Write("context.aspx", "<%@ Page Language=\"C#\" %><% NVEngine.NVTempHelp.GetVelocityContext().Put(\"who\", \"Ann\"); %><%= NVEngine.NVTempHelp.LoadNVTempByString(\"<p>$who</p>\") %>");
            site.Write("App_Code/FriendLink.cs", "public class FriendLink : NVTools.XmlBest { public string Name { get; set; } }\npublic class CutLink : NVTools.XmlBest { }");
            site.Write("Config/FriendLink.xml", "<ArrayOfFriendLink />");
            site.Write("Config/CutLink.xml", "<ArrayOfCutLink><CutLink><ID>3</ID>");
            site.Write("xml.aspx", File.ReadAllText(Path.Combine(Site.Root, "tests", "NVEngine.Tests", "xml.aspx.txt")));
        }

        /// <summary>
        /// The address encrypted as StringUtls.Encryption.Decrypt reads it, with the site's key.
        /// </summary>
        public static string Encrypt(string url)
        {
            // The key and the IV both come from one SHA-256 hash: bytes 0 to 15 are the key and
            // bytes 16 to 31 are the IV.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("sample site key"));
            using (Aes aes = Aes.Create())
            {
                byte[] key = new byte[16], iv = new byte[16];
                Array.Copy(hash, key, 16);
                Array.Copy(hash, 16, iv, 0, 16);
                byte[] data = Encoding.UTF8.GetBytes(url);
                byte[] sealedData = aes.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
                // Padding is stripped and + and / are swapped for - and _ so the text fits in a
                // query. For example, a 28-byte address pads to 32 bytes of cipher, which is 44
                // Base64 characters, or 43 once the single = is dropped.
                return Convert.ToBase64String(sealedData).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public void Dispose()
        {
            Site.Dispose();
        }
    }

    [CollectionDefinition("main site")]
    public class MainSiteCollection : ICollectionFixture<MainSite>
    {
    }
}
