/*
 * Static helpers for the template engine. Config values are read from and written to XML files and
 * appSettings, and each value is also held in the IXTEZO.ComUtls cache under a prefix for its
 * source, so a Save updates or drops the entry the matching Get reads. Script and style references
 * for the current request are gathered in HttpContext.Items, with one slot for pages under the
 * manager path and another for all other pages, and GetScripts/GetStyles by default hand the
 * collection over and clear it. Other members page data through the PageView stored procedure,
 * parse SIDs, and handle case-insensitive replacing, Base64 and physical-to-URL path conversion.
 */
using System;
using System.IO;
using System.Web;
using BlueCrystal.Data;

namespace NVEngine.Tools
{
	/// <summary>
	/// 全局配置
	/// </summary>
	public static class NewTools
	{
        /// <summary>
        /// 配置文件路径
        /// </summary>
        #region

        private const string GLOBAL_PATH = "~/Config/Global.config";
        /// <summary>
        /// XPath that selects one config element by its key attribute. SaveMobileGlobal uses it on
        /// the mobile file too, since MOBILE_FORMAT is the same string.
        /// </summary>
        private const string GLOBAL_FORMAT = "/configs/config[@key='{0}']";


        /// <summary>
        /// Mobile settings file, read by GetMobileGlobal and written by SaveMobileGlobal.
        /// </summary>
        private const string MOBILE_TEMPLET_PATH = "/Mobile/Config/Mobile.config";
        private const string MOBILE_FORMAT = "/configs/config[@key='{0}']";

        /// <summary>
        /// File written by the two-argument SetAppWebConfig. Its XPath picks an add element by key
        /// anywhere under appSettings.
        /// </summary>
        private const string APPSETTING_CONFIG_PATH = "~/config/Appsetting.config";
        private const string APPSETTING_FORMAT = "//appSettings/add[@key='{0}']";

        #endregion

        /// <summary>
        /// The whole SID: numbers separated by commas, such as "0001,0003".
        /// </summary>
        public static System.Text.RegularExpressions.Regex SIDRegex = new System.Text.RegularExpressions.Regex("^\\d+(,\\d+)*$");


        /// <summary>
        /// 设置全局配置
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static void SaveGlobal(string key, object value)
        {
            // Mapped through HttpContext.Current, so this overload needs a live request.
            string path = HttpContext.Current.Server.MapPath(GLOBAL_PATH);
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(path);
            // When the key has no element yet, the first config element is cloned as a template,
            // given the new key and appended beside it. Its copied content is overwritten below.
            System.Xml.XmlNode xmlNode = xmlDoc.SelectSingleNode(string.Format(GLOBAL_FORMAT, key));
            if (xmlNode == null)
            {
                var node = xmlDoc.SelectSingleNode("/configs/config");
                if (node != null)
                {
                    xmlNode = node.Clone();
                    xmlNode.Attributes["key"].Value = key;
                    node.ParentNode.AppendChild(xmlNode);
                }
            }
            // The cache receives the raw value object, not the encoded text. GetGlobal reads it
            // back with 'as string', so a non-string value counts as a miss there and the file is
            // read again.
            IXTEZO.ComUtls.RemoveCache("__oran__" + key);
            IXTEZO.ComUtls.AddCache("__oran__" + key, value);
            // The value is HTML-encoded before saving; GetGlobal decodes it.
            xmlNode.InnerXml = HttpUtility.HtmlEncode(value.ToString());
            xmlDoc.Save(path);
        }

        /// <summary>
        /// 获取全局配置
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetGlobal(string key)
        {
            // The cache is checked first. On a miss the file is read, and the result is cached
            // even when it is "" for an absent key, so later calls for that key skip the file.
            string cachekey = "__oran__" + key;
            string str = IXTEZO.ComUtls.GetCache(cachekey) as string;
            if (str == null)
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(IXTEZO.Utls.IOUtls.GetMapPath(GLOBAL_PATH));
                System.Xml.XmlNode xmlNode = xmlDoc.SelectSingleNode(string.Format(GLOBAL_FORMAT, key));
                if (xmlNode == null)
                {
                    str = "";
                }
                else
                {
                    // Trimmed before decoding. For example, " &lt;b&gt; " comes back as "<b>".
                    str = HttpUtility.HtmlDecode(xmlNode.InnerXml.Trim());
                }
                IXTEZO.ComUtls.AddCache(cachekey, str);
            }
            return str;
        }

        public static string GetMobileGlobal(string key)
        {
            // Convenience overload that always stores the value read in the cache.
            return GetMobileGlobal(key, true);
        }

        /// <summary>
        /// Remembers across calls whether the mobile config file exists. null means not yet
        /// checked, true means skip the check, and false means return empty without touching the
        /// disk.
        /// </summary>
        static bool? Exists=null;

        public static string GetMobileGlobal(string key, bool addcache)
        {
            string cachekey = "_Mobile_Config_" + key;
            string str = IXTEZO.ComUtls.GetCache(cachekey) as string;
            if (str == null)
            {
                string path = IXTEZO.Utls.IOUtls.GetMapPath(MOBILE_TEMPLET_PATH);
                // true.Equals boxes Exists, so this block runs while it is null or false. The disk
                // is checked only on the first such call, and a false result is kept for the life
                // of the process.
                if (true.Equals(Exists) == false)
                {
                    if (!Exists.HasValue)
                    {
                        Exists = File.Exists(path);
                    }

                    if (false.Equals(Exists))
                    {
                        // This early return also skips caching, so nothing is stored for the key.
                        return string.Empty;
                    }
                }

                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(path);

                System.Xml.XmlNode xmlNode = xmlDoc.SelectSingleNode(string.Format(MOBILE_FORMAT, key));
                if (xmlNode == null)
                {
                    str = string.Empty;
                }
                else
                {
                    // Unlike GetGlobal, the text is decoded without trimming.
                    str = HttpUtility.HtmlDecode(xmlNode.InnerXml);
                }
                // Passing false reads without storing the result. An entry already cached is still
                // returned first.
                if (addcache)
                {
                    IXTEZO.ComUtls.AddCache(cachekey, str);
                }
            }
            return str;
        }

        public static void SaveMobileGlobal(string key, object val)
        {
            string path = IXTEZO.Utls.IOUtls.GetMapPath(MOBILE_TEMPLET_PATH);
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(path);

            System.Xml.XmlNode xmlNode = xmlDoc.SelectSingleNode(string.Format(GLOBAL_FORMAT, key));
            if (xmlNode == null)
            {
                var node = xmlDoc.SelectSingleNode("/configs/config");
                if (node != null)
                {
                    xmlNode = node.Clone();
                    xmlNode.Attributes["key"].Value = key;
                    node.ParentNode.AppendChild(xmlNode);
                }
            }

            // The cache is set to val before the file is written. If Save throws, readers already
            // see the new value.
            IXTEZO.ComUtls.AddCache("_Mobile_Config_" + key, val);

            xmlNode.InnerXml = HttpUtility.HtmlEncode(val.ToString());
            xmlDoc.Save(path);
        }

        /// <summary>
        /// web.config 设置配置
        /// </summary>
        /// <param name="key"></param>
        /// <param name="newValue"></param>
        public static void SetAppWebConfig(string key, string newValue, string path)
        {
            // An empty path falls back to web.config at the site root. The two-argument overload
            // passes Appsetting.config instead.
            if (string.IsNullOrEmpty(path))
            {
                path = @"\web.config";
            }
            path = IXTEZO.Utls.IOUtls.GetMapPath(path);

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(path);
            System.Xml.XmlNode xmlNode = xmlDoc.SelectSingleNode(string.Format(APPSETTING_FORMAT, key));
            if (xmlNode == null)
            {
                // Same clone-and-append scheme as SaveGlobal, using the first add element as the
                // template.
                var node = xmlDoc.SelectSingleNode("//appSettings/add");
                if (node != null)
                {
                    xmlNode = node.Clone();
                    xmlNode.Attributes["key"].Value = key;
                    node.ParentNode.AppendChild(xmlNode);
                }
            }

            // Only the value attribute is set. A cloned element keeps every other attribute of its
            // template.
            xmlNode.Attributes["value"].Value = newValue;
            // Both prefixes are dropped: "__oran__" belongs to GetGlobal and "__oran___" (three
            // underscores) to GetAppWebConfig, so the next read of this key goes back to its
            // source.
            IXTEZO.ComUtls.RemoveCache("__oran__" + key);
            IXTEZO.ComUtls.RemoveCache("__oran___" + key);


            xmlDoc.Save(path);
        }

        public static void SetAppWebConfig(string key, string newValue)
        {
            SetAppWebConfig(key, newValue, APPSETTING_CONFIG_PATH);
        }

        public static string GetAppWebConfig(string key)
        {
            return GetAppWebConfig(key, true);
        }

        public static string GetAppWebConfig(string key, bool addcache)
        {
            // Reads through ConfigurationManager.AppSettings rather than loading a file. A missing
            // key becomes "" and is cached like any other value.
            string cachekey = "__oran___" + key;
            string str = IXTEZO.ComUtls.GetCache(cachekey) as string;
            if (str == null)
            {
                string s = System.Configuration.ConfigurationManager.AppSettings[key];
                str = HttpUtility.HtmlDecode(s == null ? "" : s);
                if (addcache)
                {
                    IXTEZO.ComUtls.AddCache(cachekey, str);
                }
            }
            return str;
        }

        /// <summary>
        /// Returns def when the key is absent or null. A value already of type T is cast directly;
        /// anything else goes through StringToObject on its ToString() text.
        /// </summary>
        public static T GetHybridDictionaryValue<T>(System.Collections.Specialized.HybridDictionary Conditions, string key, T def)
        {
            object obj = Conditions[key];
            if (obj == null)
            {
                return def;
            }
            if (obj is T)
            {
                return (T)obj;
            }
            else
            {
                // For types StringToObject does not list, it returns the string unchanged. The
                // cast below then works only when T can hold a string, such as string or object.
                obj = StringToObject(typeof(T), obj.ToString());
                if (obj != null)
                {
                    return (T)obj;
                }
            }
            return def;
        }

        public static System.Data.DataTable GetDataTable(int PageSize, int PageCurrentIndex, string tbname, string Fields, string SQLWhere, string Order, ref int RecordCountVariable)
        {
            // Uses "ID" as the key field.
            return GetDataTable(PageSize, PageCurrentIndex, tbname, "ID", Fields, SQLWhere, Order, ref RecordCountVariable);
        }

        /// <summary>
        /// Pages any table through the "PageView" stored procedure, with parameter names and
        /// quoting chosen by provider. PageCurrentIndex and PageSize are passed as given, and the
        /// procedure's PageCount output is written to RecordCountVariable when present.
        /// </summary>
        public static System.Data.DataTable GetDataTable(int PageSize, int PageCurrentIndex, string tbname, string PkID, string Fields, string SQLWhere, string Order, ref int RecordCountVariable)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            ProcSection proc = DbSession.Default.FromProc("PageView");

            string provider = IXTEZO.Utls.MQuery.GetProviderName();
            if (provider.Equals("mysql"))
            {
                // Converts bracketed identifiers to backtick-quoted ones, so "[Title] desc"
                // becomes "`Title` desc". Only [word] forms match, so "[Order Date]" is not
                // converted in Fields or SQLWhere.
                System.Text.RegularExpressions.Regex bracketRegex = new System.Text.RegularExpressions.Regex(@"(\[)(\w+)(\])");

                if (Fields.IndexOf("[") > -1)
                {
                    Fields = bracketRegex.Replace(Fields, "`$2`");
                }

                if (SQLWhere.IndexOf("[") > -1)
                {
                    SQLWhere = bracketRegex.Replace(SQLWhere, "`$2`");
                }

                if (Order.IndexOf("[") > -1)
                {
                    Order = bracketRegex.Replace(Order, "`$2`");
                }

                if (tbname.IndexOf("[") > -1)
                {
                    // The table name is only unwrapped, not back-quoted. For example, "[tbNews]"
                    // gives "tbNews".
                    tbname = tbname.TrimStart('[').TrimEnd(']');
                }


                // The MySQL procedure takes unprefixed names, and no key-field or total-record
                // arguments.
                proc.AddInputParameter("tbname", System.Data.DbType.String, tbname);
                proc.AddInputParameter("SelectFields", System.Data.DbType.String, Fields);
                proc.AddInputParameter("SQLWhere", System.Data.DbType.String, SQLWhere);
                // Any brackets the regex left in Order, such as those around "Order Date", are
                // swapped for backticks one by one.
                proc.AddInputParameter("FieldOrder", System.Data.DbType.String, Order.Replace('[', '`').Replace(']', '`'));
                proc.AddInputParameter("PageSize", System.Data.DbType.Int32, PageSize);
                proc.AddInputParameter("PageCurrentIndex", System.Data.DbType.Int32, PageCurrentIndex);
                proc.AddOutputParameter("PageCount", System.Data.DbType.Int32, 10);
            }
            else
            {
                proc.AddInputParameter("@tbname", System.Data.DbType.String, tbname);
                // An empty PkID falls back to "ID", the same default the shorter overload passes.
                proc.AddInputParameter("@FieldKey", System.Data.DbType.String, string.IsNullOrEmpty(PkID) ? "ID" : PkID);
                proc.AddInputParameter("@SelectFields", System.Data.DbType.String, Fields);
                proc.AddInputParameter("@SQLWhere", System.Data.DbType.String, SQLWhere);
                proc.AddInputParameter("@FieldOrder", System.Data.DbType.String, Order);
                proc.AddInputParameter("@PageSize", System.Data.DbType.Int32, PageSize);
                proc.AddInputParameter("@PageCurrentIndex", System.Data.DbType.Int32, PageCurrentIndex);
                proc.AddInputParameter("@ReturnTotalRecord", System.Data.DbType.Int32, 1);
                proc.AddOutputParameter("@PageCount", System.Data.DbType.Int32, 10);
            }
            // Any failure is logged and the empty table created above is returned.
            // RecordCountVariable then keeps the caller's value.
            try
            {
                System.Collections.Generic.Dictionary<string, object> outvalues;
                dt = proc.ToDataTable(out outvalues);

                // The output is looked up as "PageCount" without '@'. When that key is absent, the
                // count is left unchanged.
                if (outvalues.ContainsKey("PageCount"))
                {
                    RecordCountVariable = (int)outvalues["PageCount"];
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return dt;
        }

        public static string GetNotNullOrEmpty(string str, string str2)
        {
            return !string.IsNullOrEmpty(str) ? str : str2;
        }

        /// <summary>
        /// The template name given to NVelocity is the string hash of html. When
        /// NVTempHelp.IsVelocity is true, the static Velocity singleton renders and the engine
        /// argument is not used.
        /// </summary>
        public static bool Evaluate(NVelocity.App.VelocityEngine engine, NVelocity.Context.IInternalContextAdapter context, TextWriter writer, string html)
        {
            if (NVTempHelp.IsVelocity)
            {
                return NVelocity.App.Velocity.Evaluate(context, writer, html.GetHashCode().ToString(), html);
            }
            else
            {
                return engine.Evaluate(context, writer, html.GetHashCode().ToString(), html);
            }
        }

        public static bool Evaluate(NVelocity.Context.IInternalContextAdapter context, TextWriter writer, string html)
        {
            // Uses the engine NVTempHelp.GetVelocityEngine returns for "".
            return Evaluate(NVTempHelp.GetVelocityEngine(""), context, writer, html);
        }

        /// <summary>
        /// 模板缓存。
        /// </summary>
        /// <param name="TableName"></param>
        public static void ClearCache(string TableName)
        {
            try
            {
                // Drops "vw_" and every "tb" from the name: "vw_tbNews" gives "news". Any cache
                // key containing that fragment is removed, not only those starting with
                // "__ixtezo_cache_".
                string cachekey = TableName.ToLower().Replace("vw_", string.Empty).Replace("tb", string.Empty);

                string cachePrefix = "__ixtezo_cache_" + cachekey;
                // Matching keys are gathered in a list and removed only after enumeration ends.
                // Any exception is swallowed, so a failed clear is silent.
                System.Collections.IDictionaryEnumerator caches = System.Web.HttpRuntime.Cache.GetEnumerator();
                System.Collections.Generic.List<string> removeKeys = new System.Collections.Generic.List<string>();
                while (caches.MoveNext())
                {
                    string k = caches.Key.ToString().ToLower();
                    if (k.Contains(cachekey) || k.StartsWith(cachePrefix))
                    {
                        removeKeys.Add(caches.Key.ToString());
                    }
                }

                foreach (string key in removeKeys)
                {
                    System.Web.HttpRuntime.Cache.Remove(key);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Strips the directory and the last extension, then lower-cases. For example,
        /// "/js/App.min.js" gives "app.min". A slash at index 0 is not treated as a separator.
        /// </summary>
        public static string GetFileName(string src)
        {
            int pos = src.LastIndexOf('/');
            string file = pos > 0 ? src.Substring(pos + 1) : src;
            pos = file.LastIndexOf('.');
            if (pos > 0)
            {
                file = file.Substring(0, pos);
            }
            return file.ToLower();
        }

        #region Scripts

        public static System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.ScriptItem> GetScripts()
        {
            return GetScripts(true);
        }

        public static System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.ScriptItem> GetScripts(bool remove)
        {
            var con = HttpContext.Current;

            if (con != null)
            {
                // Pages whose path contains "/<OverrideManagerPath>/" use "SCRIPT_KEY_", and all
                // other pages use "SCRIPT_KEY", so the two kinds of page never share a collection.
                string key = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                                ? SCRIPT_KEY : SCRIPT_KEY.TrimEnd('_');
                var obj = con.Items[key] as System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.ScriptItem>;
                // The default overload consumes the collection: it is removed from Items when
                // read, so a second GetScripts() in the same request returns null.
                if (remove && obj != null)
                {
                    con.Items.Remove(key);
                }
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Keys by GetFileName. "a/jquery.js" and "b/jquery.js" collide, and the later URL replaces
        /// the earlier.
        /// </summary>
        public static void AddScript(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            AddScript(GetFileName(url), url);
        }

        /// <summary>
        /// Replaces the whole collection for the current slot instead of merging. It needs a live
        /// HttpContext.
        /// </summary>
        public static void AddScripts(System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.ScriptItem> dic)
        {
            var con = HttpContext.Current;

            string key = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                                ? SCRIPT_KEY : SCRIPT_KEY.TrimEnd('_');
            HttpContext.Current.Items[key] = dic;
        }

        /// <summary>
        /// Reads without consuming. An existing entry under key is removed before the new one is
        /// added, so the last URL wins. Every script added here is placed in the footer.
        /// </summary>
        public static void AddScript(string key, string url)
        {
            var val = GetScripts(false);
            if (val != null)
            {
                if (val.ContainsKey(key))
                {
                    val.Remove(key);
                }

                val.Add(key, new IXTEZO.Web.UI.ScriptItem(url, IXTEZO.Web.UI.Position.Footer));
                return;
            }

            // No collection exists yet for this slot, so one is created and stored in Items for
            // later calls in the same request.
            val = new System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.ScriptItem>();
            val.Add(key, new IXTEZO.Web.UI.ScriptItem(url, IXTEZO.Web.UI.Position.Footer));

            var con = HttpContext.Current;

            string cachekey = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                                ? SCRIPT_KEY : SCRIPT_KEY.TrimEnd('_');
            HttpContext.Current.Items[cachekey] = val;
        }

        public static void RemoveScript(string key)
        {
            // Does nothing when no collection exists or the key is absent.
            var val = GetScripts(false);
            if (val != null && val.ContainsKey(key))
            {
                val.Remove(key);
            }
        }

        #endregion

        #region Style
         ///脚本HTML
        public const string SCRIPT_KEY = "SCRIPT_KEY_";
        /// <summary>
        /// 样式SHTML
        /// </summary>
        public const string STYLE_KEY = "STYLE_KEY_";

        /// <summary>
        /// 取得当前页面所有样式表引用
        /// </summary>
        /// <returns></returns>
        public static System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.StyleItem> GetStyles()
        {
            return GetStyles(true);
        }

        /// <summary>
        /// Same slot choice and consume-on-read behaviour as GetScripts, using "STYLE_KEY_" or
        /// "STYLE_KEY".
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.StyleItem> GetStyles(bool remove)
        {
            var con = HttpContext.Current;

            if (con != null)
            {

                string key = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                    ? STYLE_KEY : STYLE_KEY.TrimEnd('_');
                var obj = con.Items[key] as System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.StyleItem>;
                if (remove && obj != null)
                {
                    con.Items.Remove(key);
                }
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Replaces the whole style collection for the current slot.
        /// </summary>
        public static void AddStyles(System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.StyleItem> dic)
        {
            var con = HttpContext.Current;

            string key = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                                ? STYLE_KEY : STYLE_KEY.TrimEnd('_');
            HttpContext.Current.Items[key] = dic;
        }

        /// <summary>
        /// 添加样式表引用
        /// </summary>
        /// <param name="url">样式表URL</param>
        public static void AddStyle(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            AddStyle(GetFileName(url), url);
        }

        /// <summary>
        /// 添加样式表引用
        /// </summary>
        /// <param name="key"></param>
        /// <param name="url">样式表URL</param>
        public static void AddStyle(string key, string url)
        {
            // Mirrors AddScript(key, url): the last URL for a key wins. Style items are also
            // created with the footer position.
            var val = GetStyles(false);
            if (val != null)
            {
                if (val.ContainsKey(key))
                {
                    val.Remove(key);
                }

                val.Add(key, new IXTEZO.Web.UI.StyleItem(url, IXTEZO.Web.UI.Position.Footer));
                return;
            }

            val = new System.Collections.Generic.Dictionary<string, IXTEZO.Web.UI.StyleItem>();
            val.Add(key, new IXTEZO.Web.UI.StyleItem(url, IXTEZO.Web.UI.Position.Footer));

            var con = HttpContext.Current;

            string cachekey = con.Request.Url.AbsolutePath.ToLower().Contains("/" + GetAppWebConfig("OverrideManagerPath") + "/")
                                ? STYLE_KEY : STYLE_KEY.TrimEnd('_');
            HttpContext.Current.Items[cachekey] = val;
        }

        /// <param name="key"></param>
        public static void RemoveStyle(string key)
        {
            var val = GetStyles(false);
            if (val != null && val.ContainsKey(key))
            {
                val.Remove(key);
            }
        }

        #endregion

        #region 对象标识

        /// <summary>
        /// Null, empty, or any text not matching SIDRegex (for example "1,,2" or "1,") is rejected.
        /// </summary>
        public static bool CheckSID(string sid)
        {
            if (!string.IsNullOrEmpty(sid) && SIDRegex.Match(sid).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 通过完整地对象标识获取字段ID.
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public static int GetColumnIdBySID(string sid)
        {
            if (CheckSID(sid))
            {
                // Takes the part after the last comma and strips leading zeros before parsing. For
                // example, "0001,0003" gives "0003", then "3", then 3. An invalid SID returns -1.
                return IXTEZO.ComUtls.ParseInt(sid.Substring(sid.LastIndexOf(',') + 1).TrimStart('0'), -1);
            }
            return -1;
        }

        #endregion

        public static string Replace(string Expression, string Find, string Replacement)
        {
            // Defaults to ignoring case.
            return Replace(Expression, Find, Replacement, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 替换
        /// </summary>
        /// <param name="Expression"></param>
        /// <param name="Find"></param>
        /// <param name="Replacement"></param>
        /// <returns></returns>
        public static string Replace(string Expression, string Find, string Replacement, System.StringComparison Compare)
        {
            // An empty Find returns the input unchanged. Without this, Start would never advance
            // in the loop.
            if (string.IsNullOrEmpty(Expression) || string.IsNullOrEmpty(Find))
            {
                return Expression;
            }

            int Start = 0;
            int lenExpression = Expression.Length;
            int lenFind = Find.Length;

            System.Text.StringBuilder Result = new System.Text.StringBuilder(lenExpression);

            while (Start < lenExpression)
            {
                int Search = Expression.IndexOf(Find, Start, Compare);

                if (Search < 0)
                {
                    Result.Append(Expression.Substring(Start));
                    break;
                }

                Result.Append(Expression.Substring(Start, Search - Start));
                Result.Append(Replacement);

                // The search resumes after the matched text, so matches never overlap and the
                // inserted Replacement is never rescanned. For example, "aXbxc" with "x" and "-"
                // gives "a-b-c".
                Start = Search + lenFind;
            }

            return Result.ToString();
        }

        /// <summary>
        /// URL转换，即把系统的物理地址，转换为相对URL 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string UrlConvertor(string path)
        {
            HttpContext current = HttpContext.Current;  //得到HttpContext当前请求对象
            string appPath = current.Server.MapPath("~/");    //输出网站物理目录
            // Cuts purely by the length of the site's physical root and does not check that path
            // starts with it. For example, root "D:\site\" and "D:\site\img\a.png" give
            // "/img/a.png", and a path shorter than the root gives "/".
            if (path.Length < appPath.Length)
            {
                return "/";
            }
            string strtemp = path.Substring(appPath.Length);    //path长度 -appPath.Length长度
            strtemp = strtemp.Replace("\\", "/");  //替换
            return "/" + strtemp;
        }

        public static string UrlConvertOrLocal(string path)
        {
            HttpContext current = HttpContext.Current;  //得到HttpContext当前请求对象
            string appPath = current.Server.MapPath("~/");    //输出网站物理目录
            // Plain concatenation with the physical root. path is expected to be relative, with no
            // leading separator added or removed.
            string strtemp = appPath + path;
            return strtemp;
        }

        /// <summary>
        /// Case-insensitive replace: each match, in any casing, is replaced in src and in its
        /// lower-cased copy, and the search goes on after the inserted text.
        /// </summary>
        public static string Replace_(string src, string rp, string val)
        {
            string temp = src.ToLower();
            string rp_temp = rp.ToLower();
            int index = -1;
            int start = 0;
            while ((index = temp.IndexOf(rp_temp, start)) > -1)
            {
                string ss = src.Substring(index, rp_temp.Length);
                src = src.Substring(0, index) + val + src.Substring(index + ss.Length);
                temp = temp.Substring(0, index) + val.ToLower() + temp.Substring(index + ss.Length);
                // Advancing by val.Length skips the inserted text. For example, Replace_("A-b-a",
                // "a", "x") gives "x-b-x".
                start = index + val.Length;
            }
            return src;
        }

        /// <summary>
        /// Chooses a parser by the lower-cased full type name, and each parser gets a fallback
        /// value for unparsable text: 0, false, or DateTime.Now for dates.
        /// </summary>
        public static object StringToObject(Type type, string value)
        {
            string name = type.ToString().ToLower();
            object obj = null;
            // For a Nullable type with a null value, this returns null without parsing.
            if (!(name.StartsWith("system.nullable`1") && value == null))
            {
                switch (name)
                {
                    case "system.int":
                    case "system.int32":
                    case "system.int64":
                        obj = IXTEZO.ComUtls.ParseInt(value, 0);
                        break;
                    case "system.boolean":
                    case "system.nullable`1[system.boolean]":
                        obj = IXTEZO.ComUtls.ParseBool(value, false);
                        break;
                    case "system.datetime":
                        obj = IXTEZO.ComUtls.ParseDateTime(value, DateTime.Now);
                        break;
                    case "system.decimal":
                        obj = IXTEZO.ComUtls.ParseDecimal(value, 0);
                        break;
                    case "system.double":
                        obj = IXTEZO.ComUtls.ParseDouble(value, 0);
                        break;
                    case "system.single":
                    case "system.float":
                        obj = IXTEZO.ComUtls.ParseFloat(value, 0);
                        break;
                    default:
                        // Unlisted types, including most Nullable types, get the string back
                        // unchanged.
                        obj = value;
                        break;
                }
            }
            return obj;
        }



        /// <summary>
        /// Encodes the UTF-8 bytes. Null or empty input gives an empty string.
        /// </summary>
        public static string ToBase64(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                
                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
            }
            return string.Empty;
        }

        /// <summary>
        /// 用于URL编码的base64解码
        /// </summary>
        /// <param name="srcStr"></param>
        /// <param name="decodeForUri">用于URL编码的base64解码</param>
        /// <returns></returns>
        #region

        public static string Base64ToString(string srcStr,bool decodeForUri) {

            // UrlDecode turns '+' into spaces, so URL-safe input carries '+' as '_', and it is
            // restored after decoding. decodeForUri does not change the path taken.
            return Base64ToString(HttpContext.Current.Server.UrlDecode(srcStr).Replace("_", "+"));
        }

        
        #endregion

        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Base64ToString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    // If the text is not valid Base64, the exception is swallowed and str keeps
                    // its original value for the check below.
                    byte[] outputb = Convert.FromBase64String(str);
                    str = System.Text.Encoding.UTF8.GetString(outputb);
                }
                catch
                {
                }

                if (str.Length > 5)
                {
                    // Anything outside word characters, whitespace, '%', '?', the '+' to '=' range
                    // in the class, and the CJK range U+4E00 to U+9FA5 counts as disallowed.
                    System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^%+-=?\\s\\w\\u4E00-\\u9FA5]");
                    string nostr = reg.Replace(str, string.Empty);
                    int len = str.Length - nostr.Length;
                    // More than a third disallowed (integer division) gives an empty result. For
                    // example, a 9-character string with 4 such characters is rejected, while one
                    // with 3 is kept. Strings of 5 characters or fewer skip this check.
                    if (len > (str.Length / 3))
                    {
                        str = string.Empty;
                    }
                }
                return str;

            }
            return string.Empty;
        }

        /// <summary>
        /// 判断是否存在NV标签
        /// </summary>
        /// <param name="html"></param>
        /// <returns></returns>
        public static bool IsNVTempHtml(string html)
        {

            // Matches a "#name(args)" call or a '$' followed by non-space characters. The second
            // branch needs some character before the '$' that is not '{', so a '$' at the very
            // start of html does not match it.
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"#\S+\([^)]+\)|[^{]\$\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return reg.Match(html).Success;

        }

        public static void ClearGlobalCache()
        {
        }
    }
}
