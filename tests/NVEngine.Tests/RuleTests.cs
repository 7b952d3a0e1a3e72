/*
 * Calls the engine's rule methods directly, without a site or server, to pin down how they parse,
 * convert, check and resolve their inputs. Each test feeds hand-built values and asserts the exact
 * result, including what comes back for bad or missing input.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Reflection;
using IXTEZO.Updata;
using IXTEZO.Web.API;
using NVelocity;
using NVEngine.Directive;
using NVEngine.Rewrites;
using NVEngine.Tools;
using Xunit;

namespace NVEngine.Tests
{
    /// <summary>
    /// The rules the jobs rest on, called directly.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("/template/mobile", "/template/a.html", "/template/a.html")]
        [InlineData("tpl", "../a.html", "tpl/../a.html")]
        public void ParsesGetPathResolvesAgainstTheCurrentFolder(string folder, string path, string expected)
        {
            // An absolute path is kept as it is. A relative one is joined to the folder with /,
            // and .. is left unresolved.
            Assert.Equal(expected, ParsesDirective.GetPath(folder, path));
        }

        [Fact]
        public void ParsesParametersAreTypedAndScoped()
        {
            var context = new VelocityContext();
            context.Put("name", "old");
            var saved = new HybridDictionary();
            var keys = new List<string>();
            // Whole numbers become Int32, TRUE becomes a bool despite its case, 0.5 becomes a
            // float and columntype becomes the ColumnType enum. zero stays the string "0", and
            // bad, having no =, is not put at all.
            string path = ParsesDirective.VelocityContextPutParameter("list.html?pagesize=10&flag=TRUE&ratio=0.5&name=x&zero=0&columntype=news&bad", context, saved, keys);
            Assert.Equal("list.html", path);
            Assert.Equal(10, context.Get("pagesize"));
            Assert.Equal(true, context.Get("flag"));
            Assert.Equal(0.5f, context.Get("ratio"));
            Assert.Equal("0", context.Get("zero"));
            Assert.Equal(ColumnType.News, context.Get("columntype"));
            // name overwrites the context value, saved holds the value name had before, and keys
            // records each name the call added.
            Assert.Equal("x", context.Get("name"));
            Assert.Equal("old", saved["name"]);
            Assert.Contains("pagesize", keys);
            Assert.Null(context.Get("bad"));

            keys.Clear();
            saved.Clear();
            // isglobal=true still puts g but lists nothing in keys.
            ParsesDirective.VelocityContextPutParameter("a.html?g=1&isglobal=true", context, saved, keys);
            Assert.Equal(1, context.Get("g"));
            Assert.Empty(keys);
        }

        [Fact]
        public void ControlSqlBecomesSetAndClearAroundTheContent()
        {
            var table = new DataTable();
            table.Columns.Add("sql");
            table.Columns.Add("title");
            table.Columns.Add("content");
            // Each name:query entry ending in ; becomes a #set through GetDataTable with caching
            // on and its quotes escaped. The entry with a second colon and the one with no name
            // produce nothing. The content follows, and #clear names the variables that were set.
            DataRow row = table.Rows.Add("news:select \"x\" from tbnews;bad:select a:b;:x;", "t", "<p>$news</p>");
            Assert.Equal("#set($news = $nvcontrolstools.GetDataTable(\"select \\\"x\\\" from tbnews\",true))\r\n<p>$news</p>\r\n#clear(\"news\")",
                new NVControlsDirective().ReadNVControls(row));
            row["sql"] = "";
            // With no SQL, only the content and an empty #clear remain.
            Assert.Equal("<p>$news</p>\r\n#clear(\"\")", new NVControlsDirective().ReadNVControls(row));
        }

        public class SampleControl : System.Web.UI.UserControl
        {
            public string Title { get; set; }
            public int Count { get; set; }
            public bool Shown { get; set; }
            public DateTime Day { get; set; }
        }

        [Fact]
        public void UserControlPropertiesAreConvertedToTheirTypes()
        {
            var control = new SampleControl();
            var values = new HybridDictionary { { "Title", "T" }, { "Count", "5" }, { "Shown", "true" }, { "Day", "2026-01-02" }, { "Missing", "x" } };
            // Missing names no property and is skipped without error.
            UserControlDirective.SetControlValue(control, values);
            Assert.Equal("T", control.Title);
            Assert.Equal(5, control.Count);
            Assert.True(control.Shown);
            Assert.Equal(new DateTime(2026, 1, 2), control.Day);
            // A "0" value leaves Count at 5, so zero does not overwrite a value already set.
            UserControlDirective.SetControlValue(control, new HybridDictionary { { "Count", "0" } });
            Assert.Equal(5, control.Count);
        }

        [Theory]
        [InlineData("select * from tbnews where enable=1", true)]
        [InlineData("from vw_news a join tbnewscolumn b on a.columnid=b.id", true)]
        [InlineData("update tbnews set title=1", false)]
        [InlineData("select * from tbnew", false)]
        [InlineData("select * from tbnews a, tbadmin b where a.id=b.id", false)]
        public void TemplateSqlIsLimitedToKnownTablesWithoutForbiddenWords(string sql, bool allowed)
        {
            // Only known tables pass: tbnew is not tbnews, update is refused, and a join that
            // reaches tbadmin fails even though tbnews is named.
            Assert.Equal(allowed, NVControlsTools.ProcessSqlStr(sql));
        }

        [Fact]
        public void StringsConvertToTheRequestedTypes()
        {
            Assert.Equal(12, NewTools.StringToObject(typeof(int), "12"));
            // Text that will not parse gives the type's default, 0, rather than an error. null for
            // a nullable type gives null.
            Assert.Equal(0, NewTools.StringToObject(typeof(int), "x"));
            Assert.Equal(true, NewTools.StringToObject(typeof(bool), "true"));
            Assert.Null(NewTools.StringToObject(typeof(bool?), null));
            Assert.Equal(1.5m, NewTools.StringToObject(typeof(decimal), "1.5"));
            Assert.Equal(2.5f, NewTools.StringToObject(typeof(float), "2.5"));
            Assert.Equal("abc", NewTools.StringToObject(typeof(string), "abc"));
            var values = new HybridDictionary { { "pagesize", "15" }, { "size", "x" }, { "flag", true } };
            Assert.Equal(15, NewTools.GetHybridDictionaryValue(values, "pagesize", -1));
            // A value that fails to parse gives 0, not the supplied default, which is used only
            // when the key is missing. A stored bool is returned as it is.
            Assert.Equal(0, NewTools.GetHybridDictionaryValue(values, "size", -1));
            Assert.Equal(-1, NewTools.GetHybridDictionaryValue(values, "missing", -1));
            Assert.True(NewTools.GetHybridDictionaryValue(values, "flag", false));
        }

        [Fact]
        public void TextHelpersReplaceCheckAndDecode()
        {
            // Replace_ matches without regard to case, so /site/ removes /Site/.
            Assert.Equal("Updata/1_20/a.html", NewTools.Replace_("/Site/Updata/1_20/a.html", "/site/", ""));
            Assert.Equal("x/x/x", NewTools.Replace_("Site/site/SITE", "site", "x"));
            Assert.True(NewTools.CheckSID("0001,0003"));
            Assert.False(NewTools.CheckSID(""));
            // The column id is the last comma-separated part read as a number. 0000 and
            // non-numeric text both give -1.
            Assert.Equal(34, NewTools.GetColumnIdBySID("0001,0034"));
            Assert.Equal(-1, NewTools.GetColumnIdBySID("0001,0000"));
            Assert.Equal(-1, NewTools.GetColumnIdBySID("none"));
            Assert.Equal("", NewTools.Base64ToString(Convert.ToBase64String(new byte[] { 0xff, 0xfe, 0, 1, 2, 3, 4, 5, 6, 7 })));
            // A $ reference or a # directive marks text as a template, and plain HTML is not one.
            Assert.True(NewTools.IsNVTempHtml("<p>$name</p>"));
            Assert.True(NewTools.IsNVTempHtml("#if($a)x#end"));
            Assert.False(NewTools.IsNVTempHtml("<p>plain</p>"));
        }

        [Fact]
        public void TypePathsSplitIntoTypeMemberParametersAndAssembly()
        {
            // The text splits into the type path, the member, the arguments in parentheses and,
            // after the comma, the assembly, which GetTypes uses to find NewTools.
            var types = new Types("NVEngine.Tools.NewTools.GetFileName(a, b),NVEngine");
            Assert.True(types.IsMethod);
            Assert.Equal("NVEngine.Tools.NewTools", types.Namespace);
            Assert.Equal("GetFileName", types.FnName);
            Assert.Equal(new[] { "a", "b" }, types.Parameters);
            Assert.Equal("NVEngine", types.DllName);
            Assert.Equal(typeof(NewTools), types.GetTypes(false));
            // A bare name has no namespace and, without parentheses, is not a method.
            var plain = new Types("Fn");
            Assert.Equal("", plain.Namespace);
            Assert.Equal("Fn", plain.FnName);
            Assert.False(plain.IsMethod);
        }

        [Fact]
        public void CompileReportsErrors()
        {
            // Compiler errors surface as a plain Exception whose message contains the word error.
            var error = Assert.Throws<Exception>(() => CompileTools.Compile(new[] { "public class Broken { int x = ; }" }));
            Assert.Contains("error", error.Message);
        }

        [Fact]
        public void RewriteAndUpdatePathsResolveAndStayInside()
        {
            // ~ is replaced by the application path, and a rooted path is left alone.
            Assert.Equal("/app/page.aspx", OldRewrite.ResolveUrl("/app", "~/page.aspx"));
            Assert.Equal("/plain.aspx", OldRewrite.ResolveUrl("/app", "/plain.aspx"));
            // IsInsideDirectory is private, so it is reached by reflection. A path that climbs out
            // with .. is rejected.
            MethodInfo inside = typeof(AutomaticUpdata).GetMethod("IsInsideDirectory", BindingFlags.NonPublic | BindingFlags.Static);
            string folder = Path.Combine(Path.GetTempPath(), "update");
            Assert.True((bool)inside.Invoke(null, new object[] { folder, "template/about.html" }));
            Assert.False((bool)inside.Invoke(null, new object[] { folder, "../web.config" }));
        }
    }
}
