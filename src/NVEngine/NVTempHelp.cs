/*
 * Renders NVelocity templates for web requests. Callers pass a template path, a template string or
 * a URL; the helpers fill a VelocityContext, pick a cached VelocityEngine and return the merged
 * text. A shared Hashtable of context objects is built once from config entries, after recompiling
 * dynamic code when needed, and copied into each new context. SetPage adds the current page,
 * request, session and response. Engines are pooled per template directory, and rendered output
 * can be cached per path, per page key or per fetched URL. The Clear methods reset these caches so
 * the next call rebuilds them from config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Commons.Collections;
using IXTEZO;
using IXTEZO.Admin.Tools;
using IXTEZO.Mobile;
using IXTEZO.Utls;
using NVelocity;
using NVelocity.App;
using NVEngine.Directive;
using NVEngine.Tools;

namespace NVEngine
{
    ///<summary>
    /// NVelocity模板引擎类    2009-11-14
    ///</summary>
    public static class NVTempHelp
    {
        private const string CK = "Velocity_Context_Get";
        /// <summary>
        /// Engines keyed by template directory. Outside developer mode the key also carries a
        /// random suffix, so one directory can hold up to RandomMax engines. Every read and write
        /// of this dictionary takes Lock.
        /// </summary>
        private static Dictionary<string, VelocityEngine> VelocityEngines = new Dictionary<string, VelocityEngine>();
        ///<summary>
        /// 清除VelocityEngines 禁用模板引擎缓存时调用
        ///</summary>
        public static void ClearVelocityEngines()
        {
            // The count is read outside the lock only to skip locking when nothing is stored.
            if (VelocityEngines.Count > 0)
            {
                lock (Lock)
                    VelocityEngines.Clear();
            }
        }
        ///<summary>
        /// 清除VelocityContext引擎缓存
        ///</summary>
        public static void ClearVelocityContextSet()
        {
            // The setter turns null into an empty Hashtable without the VelocityContextCount
            // sentinel, so the next read of VelocityContextSet rebuilds every entry from config.
            VelocityContextSet = null;
        }

        /// <summary>
        /// -1 marks the value as not yet read, and CacheInt reloads it from config while it stays
        /// -1.
        /// </summary>
        private static int _CacheInt = -1;
        ///<summary>
        /// WEB.CONFIG缓存时间
        ///</summary>
        public static int CacheInt
        {
            get
            {
                if (_CacheInt == -1)
                {
                    // Reads the "cache" setting with 2 as the fallback passed to ParseInt. Values
                    // above 1 turn on the page cache in GetHtmlByTemp. Values above 0 set the file
                    // modification check interval to "0" in GetExtendedProperties.
                    _CacheInt = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("cache", false), 2);
                }
                return _CacheInt;
            }
            set
            {
                _CacheInt = value;
            }
        }
        ///<summary>
        /// 清除所有模板缓存
        ///</summary>
        public static void ClearCache()
        {
            // Engines go first and the fetched-page table is removed. CacheInt is then marked
            // unread so the next engine built sees the current "cache" setting, and finally the
            // custom resource manager is cleared.
            ClearVelocityEngines();
            IXTEZO.ComUtls.RemoveCache(HttpCacheKey);
            _CacheInt = -1;
            CustomResourceManagerImpl.Clear();
        }
        ///<summary>
        /// 清除页面缓存
        ///</summary>
        public static void ClearNVCache()
        {
            // Matching keys are gathered first and removed in a second pass, so the cache does not
            // change while its enumerator runs. CacheKey and PageCaches both start with the
            // NVCache prefix, so this drops LoadNVTemp results and GetHtmlByTemp page entries
            // alike.
            List<string> NVKeys = new List<string>();
            System.Collections.IDictionaryEnumerator Enumerator = HttpRuntime.Cache.GetEnumerator();
            while (Enumerator.MoveNext())
            {
                if (Enumerator.Key.ToString().StartsWith(NVCache))
                {
                    NVKeys.Add(Enumerator.Key.ToString());
                }
            }
            for (int i = 0; i < NVKeys.Count; i++)
            {
                HttpRuntime.Cache.Remove(NVKeys[i]);
            }
        }
        /// <summary>
        /// Raw config text for the developer switch. The check below matches it by its "true" or
        /// "false" prefix, and GetHtmlByTemp searches it for "nocache=false".
        /// </summary>
        private static readonly string isIxtezoUpdate = NewTools.GetAppWebConfig("IsIxtezoUpdate", false);
        ///<summary>
        /// 是否程序开发人员
        ///</summary>
        public static bool IsIxtezoUpdate()
        {
            // A local host always counts. Otherwise a value starting with "false", or no current
            // request, gives false, and a value starting with "true" gives true. Anything else
            // falls back to the AdminTools IP match for the client.
            bool bs = IsDevelopment();
            if (!bs && isIxtezoUpdate.IndexOf("false") != 0 && HttpContext.Current != null)
            {
                if (isIxtezoUpdate.IndexOf("true") == 0)
                {
                    return true;
                }
                HttpSessionState Session = HttpContext.Current.Session;
                if (Session != null)
                {
                    // The IP result is kept in the session, so later requests in the same session
                    // skip the match. Without a session the result stays false.
                    bool? b = Session["IsIxtezoUpdate"] as bool?;
                    if (b == null)
                    {
                        bs = AdminTools.ContainsIP(AdminTools.IP, AdminTools.IPS);
                        Session["IsIxtezoUpdate"] = bs;
                    }
                    else
                        bs = true.Equals(b);
                }
            }
            return bs;
        }
        ///<summary>
        /// 是否本地开发环境
        ///</summary>
        public static bool IsDevelopment()
        {
            // Stays null unless a rule matches, so no request, an empty host or no match all give
            // false.
            bool? isDevelopment = null;
            if (HttpContext.Current != null)
            {
                string host = HttpContext.Current.Request.Url.Host;
                string[] locHost = new string[] { ".ixtezo88", "localhost" };
                if (!string.IsNullOrEmpty(host))
                {
                    if (host.IndexOf("10.") == 0 || host.IndexOf("192.") == 0 || host.IndexOf("127.") == 0)
                    {
                        isDevelopment = true;
                    }
                    else
                    {
                        // Otherwise the host counts as local when it contains any locHost entry,
                        // such as "localhost".
                        for (int i = 0; i < locHost.Length; i++)
                        {
                            string key = locHost[i];
                            if (host.IndexOf(key) > -1)
                            {
                                isDevelopment = true;
                                break;
                            }
                        }
                    }
                }
            }
            return true.Equals(isDevelopment);
        }

        /// <summary>
        /// Guards VelocityEngines only; the context set locks on its own table.
        /// </summary>
        static object Lock = new object();
        /// <summary>
        /// Engine caching is on unless the config value is exactly "false".
        /// </summary>
        private static bool IsVelocityEngineCache = !NewTools.GetAppWebConfig("VelocityEngineCache", false).Equals("false");
        /// <summary>
        /// Modification check interval for engines outside developer mode, used only when CacheInt
        /// is 0 or less. It defaults to 0.
        /// </summary>
        private static int CheckInterval = ComUtls.ParseInt(NewTools.GetAppWebConfig("CheckInterval", false), 0);
        /// <summary>
        /// Number of engines pooled per directory key outside developer mode; it defaults to 3.
        /// </summary>
        private static readonly int RandomMax = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("RandomMax", false), 3);
        ///<summary>
        /// 获取缓存模板引擎
        ///</summary>
        public static VelocityEngine GetVelocityEngine(string templateDir)
        {
            // Developer mode changes both the engine settings and the pooling, so it is evaluated
            // on every call.
            bool isLoc = IsIxtezoUpdate();
            VelocityEngine vltEngine = null;
            // With caching off, a fresh engine is built on every call and never stored.
            if (!IsVelocityEngineCache)
            {
                vltEngine = new VelocityEngine();
                vltEngine.Init(GetExtendedProperties(isLoc));
                return vltEngine;
            }
            // Outside developer mode the key gets a random suffix from 0 to RandomMax-1. With the
            // default of 3, "/" becomes "/0", "/1" or "/2", spreading requests over several
            // engines. Developer mode uses one engine per directory.
            if (!isLoc)
            {
                //false只是为了生成随机值
                templateDir = templateDir + new Random().Next(0, RandomMax);
            }
            bool found;
            // Lookup and insert take the lock separately so that engine initialisation runs
            // outside it. Two threads may both build an engine; the ContainsKey check skips the
            // second insert and keeps the first one stored.
            lock (Lock)
                found = VelocityEngines.TryGetValue(templateDir, out vltEngine);
            if (!found)
            {
                vltEngine = new VelocityEngine();
                vltEngine.Init(GetExtendedProperties(isLoc));
                lock (Lock)
                {
                    if (!VelocityEngines.ContainsKey(templateDir))
                    {
                        VelocityEngines.Add(templateDir, vltEngine);
                    }
                }
            }
            return vltEngine;
        }
        ///<summary>
        /// 模板引擎配置参数 是否开发环境
        ///</summary>
        public static ExtendedProperties GetExtendedProperties(bool isLoc)
        {
            ExtendedProperties e = new ExtendedProperties();
            // Every engine loads files relative to the site root. Template paths are therefore
            // absolute site paths, whatever directory key chose the engine.
            string temppath = IOUtls.GetMapPath("/");
            #region 模板引擎配置参数 整理

            e.AddProperty("resource.loader", "file");
            e.AddProperty("file.resource.loader.path", temppath);
            e.AddProperty("input.encoding", "utf-8");
            e.AddProperty("output.encoding", "utf-8");
            // User directives are a comma list of "Type;Assembly" items, and the two NVEngine
            // directives are appended when the config lacks them. An empty value becomes
            // ",NVEngine.Directive.ExecutivesDirective;NVEngine,NVEngine.Directive.ExecuteDirective;NVEngine".
            string ud = ComUtls.GetAppWebConfig("userdirective");
            if (!ud.Contains("ExecutivesDirective")) ud += ",NVEngine.Directive.ExecutivesDirective;NVEngine";
            if (!ud.Contains("ExecuteDirective")) ud += ",NVEngine.Directive.ExecuteDirective;NVEngine";
            e.SetProperty("userdirective", ud);
            // Templates read the foreach counter as $index.
            e.SetProperty("directive.foreach.counter.name", "index");
            e.SetProperty("velocimacro.library", "");
            // The backslash escapes the comma, which ExtendedProperties would otherwise read as a
            // list separator between class and assembly name.
            e.SetProperty("resource.manager.class", @"NVEngine.CustomResourceManagerImpl\,NVEngine");
            e.SetProperty("runtime.introspector.uberspect", @"NVEngine.CustomUberspectImpl\,NVEngine");
            e.SetProperty("velocimacro.library.autoreload", false);
            // Resource cache size, with 400 templates as the fallback passed to ParseInt.
            int cache_Size = ComUtls.ParseInt(NewTools.GetAppWebConfig("DefaultCacheSize"), 400);
            e.AddProperty("file.resource.loader.cache", true);
            e.AddProperty("resource.manager.defaultcache.size", cache_Size.ToString());
            // When CacheInt is above 0 the interval is "0", which in Velocity turns off
            // modification checks. Otherwise developer mode checks every 4 seconds and other
            // requests use CheckInterval.
            e.AddProperty("file.resource.loader.modificationCheckInterval", CacheInt > 0 ? "0" : (isLoc ? "4" : CheckInterval.ToString()));
            #endregion
            return e;
        }
        ///<summary>
        /// 编译
        ///</summary>
        public static void Compile(string[] files)
        {
            // An empty list does nothing, not even logging.
            if (files.Length > 0)
            {
                List<string> codes = new List<string>();
                foreach (string fl in files)
                {
                    codes.Add(IOUtls.ReadFile(fl));
                }
                try
                {
                    // conf carries "dllname" into CompileTools.Compile. Once it returns, every
                    // other entry the dictionary holds is read back as a context key and its type
                    // name.
                    Dictionary<string, string> conf = new Dictionary<string, string>();
                    conf.Add("dllname", "Code");
                    CompileTools.Compile(codes.ToArray(), conf);
                    conf.Remove("dllname");
                    // Joins the entries into the comma list of "key;Type" that VelocityContextSet
                    // parses. For example {a: X.A, b: X.B} gives "a;X.A,b;X.B" once the leading
                    // comma is trimmed.
                    StringBuilder sb = new StringBuilder();
                    foreach (string ctxKey in conf.Keys)
                    {
                        sb.Append(",");
                        sb.Append(ctxKey);
                        sb.Append(";");
                        sb.Append(conf[ctxKey]);
                    }
                    string update = sb.ToString().TrimStart(',');
                    // Stored under Dynamic_ContextSets, which VelocityContextSet appends to the
                    // configured entries.
                    NewTools.SetAppWebConfig("Dynamic_ContextSets", update);
                    Log.Info("velocitycontextsets = " + update);
                }
                catch (Exception ex)
                {
                    // Compile and config errors are logged and swallowed, so the context set is
                    // still built from the settings already stored.
                    Log.Error(ex);
                }
                Log.Info("编译结束");
            }
        }
        /// <summary>
        /// Shared by all requests. The getter fills it lazily and marks it complete with the
        /// VelocityContextCount key.
        /// </summary>
        private static Hashtable _VelocityContextSet = new Hashtable();
        ///<summary>
        /// 使用Velocity引擎时并发数据交换，模板直接访问Context引擎中的数据
        ///</summary>
        public static Hashtable VelocityContextSet
        {
            get
            {
                // Fast path without locking once the sentinel exists. The sentinel is added last,
                // so its presence means the build finished.
                if (_VelocityContextSet.ContainsKey("VelocityContextCount"))
                    return _VelocityContextSet;
                lock (_VelocityContextSet)
                {
                    // Checked again inside the lock because another thread may have finished the
                    // build while this one waited.
                    if (_VelocityContextSet.ContainsKey("VelocityContextCount"))
                        return _VelocityContextSet;
                    // temppath and mtemppath are added only when absent, so repeating the build on
                    // the same table does not throw on duplicate keys.
                    if (!_VelocityContextSet.ContainsKey("temppath"))
                        _VelocityContextSet.Add("temppath", Temppath.TrimEnd('/'));
                    if (!_VelocityContextSet.ContainsKey("mtemppath"))
                        _VelocityContextSet.Add("mtemppath", MobileTempPath.TrimEnd('/'));

                    #region 检查动态参数编译 动态编译
                    // Dynamic compile step: the newest write time among all .cshtml files under
                    // ~/Config/ is compared, as ticks, with the LastUpdata config value.
                    string[] files = System.IO.Directory.GetFiles(IOUtls.GetMapPath("~/Config/"), "*.cshtml", System.IO.SearchOption.AllDirectories);
                    if (files.Length > 0)
                    {
                        System.IO.FileInfo d = null;
                        string lastDate = NewTools.GetAppWebConfig("LastUpdata", false);
                        // This start value is earlier than the file times compared with it, so the
                        // first file replaces it.
                        DateTime newDate = new DateTime(1990, 1, 1);
                        foreach (string path in files)
                        {
                            d = new System.IO.FileInfo(path);
                            if (newDate.CompareTo(d.LastWriteTime) == -1)
                            {
                                newDate = d.LastWriteTime;
                            }
                        }
                        string latest = newDate.Ticks.ToString();
                        // Recompiles when the newest time differs from the stored ticks or the
                        // compiled DLL is missing. It then records the new ticks so the next build
                        // skips compiling.
                        if (!lastDate.Equals(latest) || !System.IO.File.Exists(IOUtls.GetMapPath("~/bin/Dynamic_Code.dll")))
                        {
                            Compile(files);
                            NewTools.SetAppWebConfig("LastUpdata", latest);
                        }
                    }
                    #endregion
                    // Each entry is "key;TypeName". Mobile and dynamically compiled entries are
                    // appended after a comma when they apply.
                    string keyvalues = NewTools.GetAppWebConfig("velocitycontextset", false);

                    // Mobile entries are added when mobile support or the MobileTools global is
                    // "true".
                    bool isMobileSetting = MobileConfig.MEnableMobile == "true" || NewTools.GetMobileGlobal("MobileTools").Equals("true");

                    if (isMobileSetting)
                    {
                        keyvalues = keyvalues + "," + NewTools.GetMobileGlobal("velocitycontextset", false);
                    }
                    string dyn = NewTools.GetAppWebConfig("Dynamic_ContextSets", false);
                    if (!string.IsNullOrEmpty(dyn))
                    {
                        keyvalues = keyvalues + "," + dyn;
                    }
                    // Empty items, such as the one an unused leading comma produces, are skipped
                    // below.
                    string[] kvs = StringUtls.Split(keyvalues, ",");
                    if (kvs != null)
                        foreach (string kv in kvs)
                        {
                            if (!string.IsNullOrEmpty(kv))
                            {
                                string[] key = StringUtls.Split(kv.Trim(), ";");
                                // Only items with exactly one semicolon are used; others are
                                // ignored without logging.
                                if (key != null && key.Length == 2)
                                {
                                    Types t = new Types(key[1]);
                                    Type type = t.GetTypes(true);
                                    // Abstract or unresolved types are skipped. Enums are stored
                                    // as the Type itself; other types are stored as a new instance
                                    // from the parameterless constructor.
                                    if (type != null)
                                        if (!type.IsAbstract)
                                            if (type.IsEnum)
                                            {
                                                // For enums the first entry for a key wins and later
                                                // duplicates are ignored.
                                                if (!_VelocityContextSet.ContainsKey(key[0]))
                                                    _VelocityContextSet.Add(key[0], type);
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    // A type without a usable parameterless constructor,
                                                    // or a duplicate key that makes Add throw, is logged
                                                    // and skipped.
                                                    object o = Activator.CreateInstance(type);
                                                    _VelocityContextSet.Add(key[0], o);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Error(ex);
                                                }
                                            }
                                }
                            }
                        }
                    // The second list holds "key;value" pairs. The value is 'quoted text', a
                    // static member path such as Ns.Type.Member, or "(Type)value" parsed through
                    // the type's static Parse(string).
                    string keyvalues2 = NewTools.GetAppWebConfig("velocitycontextkeyvalue", false);
                    if (isMobileSetting)
                    {
                        keyvalues2 = keyvalues2 + "," + NewTools.GetMobileGlobal("velocitycontextkeyvalue", false);
                    }
                    kvs = StringUtls.Split(keyvalues2, ",");
                    if (kvs != null)
                    {
                        object ovalue = null;
                        foreach (string kv in kvs)
                        {
                            if (!string.IsNullOrEmpty(kv))
                            {
                                string[] key = StringUtls.Split(kv.Trim(), ";");
                                if (key != null && key.Length == 2)
                                {
                                    string k = key[1];
                                    // A quoted value becomes a plain string with the quotes
                                    // removed and jumps straight to storing. For example
                                    // "title;'Home'" stores "Home".
                                    if (k[0].Equals('\''))
                                    {
                                        if (k[k.Length - 1].Equals('\''))
                                        {
                                            ovalue = k.Trim('\'');
                                            goto putValue;
                                        }
                                    }
                                    // Member paths need at least two dots. "Ns.Type.Member"
                                    // qualifies, while "(System.Int32)5", with a single dot, goes
                                    // on to the Parse form.
                                    int lastIndex = k.LastIndexOf(".");
                                    if (lastIndex > 0 && lastIndex > k.IndexOf("."))
                                    {
                                        string name = k.Substring(lastIndex + 1);
                                        try
                                        {
                                            // Any lookup failure, including a type that cannot be
                                            // found, is swallowed by the empty catch, and the
                                            // value falls through to the Parse form.
                                            Type t = Types.FindTypeInCurrentDomain(k.Substring(0, lastIndex));//反射字段
                                            if (t.IsEnum)
                                            {
                                                // For enums the value is the named field; for other
                                                // types it is a static property read without an
                                                // instance.
                                                System.Reflection.FieldInfo fi = t.GetField(name);
                                                if (fi != null)
                                                {
                                                    ovalue = fi.GetValue(null);
                                                    if (!_VelocityContextSet.ContainsKey(key[0]))
                                                        _VelocityContextSet.Add(key[0], ovalue);
                                                    // Reset after storing so the shared ovalue does not
                                                    // carry into putValue or into the next item.
                                                    ovalue = null;
                                                }
                                            }
                                            else
                                            {
                                                System.Reflection.PropertyInfo pi = t.GetProperty(name);//反射属性或值
                                                if (pi != null)
                                                {
                                                    ovalue = pi.GetValue(null, null);
                                                    if (!_VelocityContextSet.ContainsKey(key[0]))
                                                        _VelocityContextSet.Add(key[0], ovalue);
                                                    ovalue = null;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    if (ovalue == null)
                                    {
                                        // ParseRegex splits "(System.Int32)42" into "System.Int32"
                                        // and "42", and the value then comes from
                                        // Int32.Parse("42").
                                        Match ma = ParseRegex.Match(k);//反射方法 类型(方法)值
                                        if (ma.Success)
                                        {
                                            string typestr = ma.Groups[1].Value;
                                            string valuestr = ma.Groups[2].Value;
                                            Type type = Types.FindTypeInCurrentDomain(typestr);
                                            ovalue = null;
                                            if (type != null)
                                            {
                                                // Looks for a public static Parse that takes a
                                                // string. If the call throws, ovalue stays null.
                                                System.Reflection.MethodInfo mi = type.GetMethod("Parse", new Type[] { valuestr.GetType() });
                                                if (mi != null)
                                                {
                                                    try
                                                    { ovalue = mi.Invoke(null, new object[] { valuestr }); }
                                                    catch { }
                                                }
                                            }
                                            if (ovalue == null)
                                            {
                                                // Fallback when there is no Parse or it failed: a
                                                // type whose last name segment is "string", in any
                                                // case, keeps the raw text. For example
                                                // "(System.String)abc" gives "abc"; other types
                                                // store nothing.
                                                typestr = typestr.LastIndexOf('.') > 0 ? typestr.Substring(typestr.LastIndexOf('.') + 1) : typestr;
                                                switch (typestr.ToLower())
                                                {
                                                    case "string":
                                                        ovalue = valuestr;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                // All value forms end here. Null values are not stored, and the
                                // first entry for a key wins.
                                putValue://反射
                                    if (ovalue != null)
                                        if (!_VelocityContextSet.ContainsKey(key[0]))
                                            _VelocityContextSet.Add(key[0], ovalue);
                                    ovalue = null;
                                }
                            }
                        }
                    }
                    // Fixed entries: the breadcrumb separator and the literal strings "$", "$$",
                    // "###" and "##". Templates can output these where Velocity syntax would
                    // otherwise read the characters as references or comments.
                    _VelocityContextSet.Add("loctemp", LocTemp);
                    _VelocityContextSet.Add("jmp", "$");
                    _VelocityContextSet.Add("jmp2", "$$");
                    _VelocityContextSet.Add("j3", "###");
                    _VelocityContextSet.Add("j2", "##");
                    // The sentinel holds the entry count before itself and must be added last.
                    // SetVelocityContext compares it with a context's Count to decide whether to
                    // copy.
                    _VelocityContextSet.Add("VelocityContextCount", _VelocityContextSet.Count);
                }
                return _VelocityContextSet;
            }
            set
            {
                // Null becomes an empty table, which forces a rebuild on the next read.
                if (value == null) value = new Hashtable();
                _VelocityContextSet = value;
            }
        }

        /// <summary>
        /// Group 1 is the text inside the parentheses and group 2 is the non-space text after them.
        /// </summary>
        public static Regex ParseRegex = new Regex(@"\((\S+)\)(\S+)", RegexOptions.IgnoreCase);
        ///<summary>
        /// 引入 VelocityContext 参数
        ///</summary>
        public static void SetVelocityContext(VelocityContext vltContext)
        {
            // Copies the shared entries unless the context already holds them; a missing count
            // reads as -1 and forces the copy. Example: a set with 10 entries gets the sentinel
            // value 10 and 11 entries in all. After one copy the context Count is at least 11,
            // which is not below 10, so later calls skip.
            int count = (vltContext.Get("VelocityContextCount") as int?) ?? -1;
            if (count < 6 || vltContext.Count < count)
            {
                foreach (string key in VelocityContextSet.Keys)
                {
                    vltContext.Put(key, VelocityContextSet[key]);
                }
            }
        }
        private static void SetPage(VelocityContext vltContext)
        {
            // Adds the current Page once, taken from the context or from the request handler.
            // Request, session, response and HttpContext are added only when "request" is absent,
            // so values already present are not overwritten.
            HttpContext curContext = HttpContext.Current;
            if (curContext != null)
            {
                Page page = vltContext.Get("page") as Page;
                if (page == null)
                {
                    page = curContext.CurrentHandler as Page;
                    if (page != null)
                    {
                        vltContext.Put("page", page);
                    }
                }
                if (page != null && !vltContext.ContainsKey("request"))
                {
                    vltContext.Put("request", page.Request);
                    // Reading Session throws when session state is unavailable. The error is
                    // ignored and "session" stays unset.
                    try { vltContext.Put("session", page.Session); }
                    catch { }
                    vltContext.Put("response", page.Response);
                    if (curContext != null)
                    {
                        vltContext.Put("context", curContext);
                    }
                }
            }
            // now and vcontext are set again on every call, also outside a request.
            vltContext.Put("now", DateTime.Now);
            vltContext.Put("vcontext", vltContext);
        }
        public static string LoadNVTemp(VelocityContext vltContext, string path, System.Collections.Specialized.HybridDictionary keyvalues)
        {
            // Renders one or more ';'-separated template paths into a single string and can cache
            // the result for LoadNVTempCache seconds.
            string cachekey = "";
            if (LoadNVTempCache > 0)
            {
                string lowerPath = path.ToLower();
                // With no context and no extra values, the key depends only on the path. Otherwise
                // it also includes the raw URL, and requests with four or more query parameters
                // are not cached.
                if (keyvalues == null && vltContext == null)
                {
                    cachekey = CacheKey + lowerPath;
                }
                else
                {
                    HttpContext Context = HttpContext.Current;
                    if (Context != null && Context.Request.QueryString.Count < 4)
                    {
                        string rawUrl = Context.Request.RawUrl.ToLower();
                        cachekey = CacheKey + rawUrl + lowerPath;
                    }
                }
                if (!string.IsNullOrEmpty(cachekey))
                {
                    string str = IXTEZO.ComUtls.GetCache(cachekey) as string;
                    if (!string.IsNullOrEmpty(str)) return str;
                }
            }
            // Empty segments are dropped, so "a.html;;b.html" gives two paths.
            string[] paths = path.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (paths == null || paths.Length == 0)
            {
                return string.Empty;
            }
            // A missing context comes from GetVelocityContext, so values put into it here stay
            // visible to later renders in the same request.
            if (vltContext == null)
                vltContext = NVTempHelp.GetVelocityContext();
            NVTempHelp.SetPage(vltContext);
            if (keyvalues != null)
                foreach (string key in keyvalues.Keys)
                {
                    vltContext.Put(key, keyvalues[key]);
                }
            // VelocityContextPutParameter fills removeKeys and oldValue. After rendering they are
            // used to drop added keys and put back overwritten values, so the context ends as it
            // started.
            List<string> removeKeys = new List<string>();
            System.Collections.Specialized.HybridDictionary oldValue = new System.Collections.Specialized.HybridDictionary();
            List<string> listPath = new List<string>();
            string str_Temp = "";
            foreach (string temp in paths)
            {
                str_Temp = temp;
                // Relative paths are resolved here. An "M_" or "m_" prefix selects the mobile
                // folder, so "m_common.header" becomes MobileTempPath + "/common.header"; anything
                // else is appended to Temppath.
                if (!temp[0].Equals('/'))
                {
                    if (temp.IndexOf("M_") == 0 || temp.IndexOf("m_") == 0)
                    {
                        str_Temp = MobileTempPath + "/" + temp.Substring(2);
                    }
                    else
                    {
                        str_Temp = Temppath + temp;
                    }
                }
                str_Temp = NVTempHelp.VelocityContextPutParameter(str_Temp, vltContext, oldValue, removeKeys);
                listPath.Add(str_Temp);
            }
            VelocityEngine Engine = NVTempHelp.GetVelocityEngine("/");
            string html = "";
            if (listPath.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string key in listPath)
                {
                    // Each path becomes one #parses line, and all the lines are evaluated together
                    // as one string template.
                    sb.AppendFormat("#parses(\"{0}\")", key).AppendLine();
                }
                html = NVTempHelp.GetHtmlByString(sb.ToString(), vltContext);
            }
            // A template can set $cache to false to keep this result out of the cache.
            if (false.Equals(vltContext.Get("cache")))
            {
                cachekey = "";
            }
            // This cleanup runs only when rendering did not throw.
            foreach (string key in removeKeys)
            {
                vltContext.Remove(key);
            }
            foreach (string key in oldValue.Keys)
            {
                vltContext.Put(key, oldValue[key]);
            }
            if (!string.IsNullOrEmpty(cachekey))
            {
                ComUtls.AddCache(cachekey, html, DateTime.Now.AddSeconds(LoadNVTempCache));
            }
            return html;
        }
        public static string LoadNVTemp(string path)
        {
            return LoadNVTemp(null, path, null);
        }
        public static string LoadNVTemp(VelocityContext vltContext, string path)
        {
            return LoadNVTemp(vltContext, path, null);
        }
        public static string LoadNVTemp(string path, System.Collections.Specialized.HybridDictionary keyvalues)
        {
            return LoadNVTemp(null, path, keyvalues);
        }
        ///<summary>
        /// (模板路径)M_common.header 解释参数到VelocityContext上下文
        ///</summary>
        public static string VelocityContextPutParameter(string path, VelocityContext vltContext, System.Collections.Specialized.HybridDictionary hd, List<string> keys)
        {
            return ParsesDirective.VelocityContextPutParameter(path, vltContext, hd, keys);
        }
        ///<summary>
        /// 是否移动端访问
        ///</summary>
        public static bool GetIsMobile(HttpContext context, VelocityContext vltContext)
        {
            // The answer comes first from the context's isMobile, then from
            // HttpContext.Items["IsMobile"], then from the mobile config, the site domain and the
            // user agent check.
            bool? isMobile = null;
            // hasValue becomes false only when a context is given without a bool isMobile. The
            // result is then written back so later calls return early; with no context nothing is
            // stored.
            bool hasValue = true;
            if (vltContext != null)
            {
                isMobile = vltContext.Get("isMobile") as bool?;
                hasValue = isMobile.HasValue;
            }
            if (!isMobile.HasValue && context != null)
            {
                isMobile = context.Items["IsMobile"] as bool?;
            }
            if (!isMobile.HasValue)
            {
                isMobile = MobileConfig.MEnableMobile == "true" && (CheckIsMobileSite(context) || WapCommon.CheckAgent());
            }
            bool result = true.Equals(isMobile);
            if (!hasValue)
            {
                vltContext.Put("isMobile", isMobile);
            }
            return result;
        }
        ///<summary>
        /// 是否移动站点域名
        ///</summary>
        public static bool CheckIsMobileSite(HttpContext context)
        {
            bool isSite = false;
            string mDomain = MobileConfig.MSiteDomain.ToLower();
            if (!string.IsNullOrEmpty(mDomain))
            {
                // context must not be null whenever a mobile domain is configured.
                string host = context.Request.Url.Host.ToLower();
                isSite = mDomain.EndsWith("//" + host);
                if (!isSite && host.IndexOf(".") < MobileMaxIndex)
                {
                    string domains = MobileConfig.GetConfig("MSiteDomains");
                    if (!string.IsNullOrEmpty(domains))
                    {
                        // Entries are separated by "$$" and compared exactly with the lowercased
                        // host.
                        string[] list = StringUtls.Split(domains, "$$");
                        foreach (string domain in list)
                        {
                            if (domain.Equals(host))
                            {
                                isSite = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isSite;
        }

        public static string LoadNVTempByString(string tempStr)
        {
            // Uses the request's shared context, so values set while rendering persist for the
            // rest of the request.
            VelocityContext vltContext = NVTempHelp.GetVelocityContext();
            NVTempHelp.SetPage(vltContext);
            return NVTempHelp.GetHtmlByString(tempStr, vltContext);
        }
        public static string GetHtmlByString(string templateDir, string tempName, string tempStr, VelocityContext vltContext)
        {
            NVTempHelp.SetVelocityContext(vltContext);
            // Without a name, the hash code of the template text becomes the log tag passed to
            // Evaluate.
            tempName = string.IsNullOrEmpty(tempName) ? tempStr.GetHashCode().ToString() : tempName;
            // templateDir only chooses the engine slot; all engines are built with the same
            // settings for a given developer mode.
            VelocityEngine Engine = NVTempHelp.GetVelocityEngine(templateDir);
            string html = string.Empty;
            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                Engine.Evaluate(vltContext, writer, tempName, tempStr);
                html = NVTempHelp.Compress(writer.GetStringBuilder().ToString(), vltContext);
            }
            return html;
        }
        public static string GetHtmlByString(string tempStr, VelocityContext vltContext)
        {
            NVTempHelp.SetVelocityContext(vltContext);
            // Uses the engine slot for the empty directory key.
            VelocityEngine Engine = NVTempHelp.GetVelocityEngine(string.Empty);
            string html = string.Empty;
            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                Engine.Evaluate(vltContext, writer, tempStr.GetHashCode().ToString(), tempStr);
                html = NVTempHelp.Compress(writer.GetStringBuilder().ToString(), vltContext);
            }
            return html;
        }
        public static int GetCount(string str, char key)
        {
            // Counts how often key occurs in str; GetHtmlByTemp uses it to count slashes.
            int num = 0;
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == key)
                {
                    num++;
                }
            }
            return num;
        }


        public static VelocityContext GetVelocityContext()
        {
            // Returns the request's context from HttpContext.Items["vcontext"], creating and
            // filling one when it is missing.
            HttpContext curContext = HttpContext.Current;
            VelocityContext vltContext = null;
            bool isOut = false;
            if (curContext != null)
            {
                // IsOut is a lowercased path fragment. Requests whose path contains it get a fresh
                // context each time, with no page objects, and the context is not stored in Items.
                isOut = IsOut.Length > 0 && curContext.Request.Url.AbsolutePath.ToLower().Contains(IsOut);
                vltContext = curContext.Items["vcontext"] as VelocityContext;
            }
            if (vltContext == null)
            {
                vltContext = new VelocityContext();
                NVTempHelp.SetVelocityContext(vltContext);
                if (!isOut)
                    NVTempHelp.SetPage(vltContext);
            }
            if (curContext != null && !isOut)
                curContext.Items["vcontext"] = vltContext;
            return vltContext;
        }

        /// <summary>
        /// Cache key for the table of fetched URL bodies used by GetHtmlByHttp.
        /// </summary>
        private static string HttpCacheKey = "_HttpCacheKey_";
        private static string _Temppath = string.Empty;
        public static string Temppath
        {
            get
            {
                if (string.IsNullOrEmpty(_Temppath))
                    _Temppath = IXTEZO.ComUtls.GetAppWebConfig("temppath").ToLower() + "/";
                return _Temppath;
            }
            set
            {
                _Temppath = value;
            }
        }
        private static string _MobileTempPath = string.Empty;
        ///<summary>
        ///移动模板路径
        ///</summary>
        public static string MobileTempPath
        {
            get
            {
                if (string.IsNullOrEmpty(_MobileTempPath))
                {
                    _MobileTempPath = NewTools.GetMobileGlobal("MobileTempPath", false).ToLower();
                    if (string.IsNullOrEmpty(_MobileTempPath))
                        _MobileTempPath = " ";
                }
                return _MobileTempPath;
            }
            set
            {
                _MobileTempPath = value;
            }
        }
        private static string _MobileDetailedTempPath = string.Empty;
        ///<summary>
        ///移动详细模板路径
        ///</summary>
        public static string MobileDetailedTempPath
        {
            get
            {
                if (string.IsNullOrEmpty(_MobileDetailedTempPath))
                {
                    // Unlike MobileTempPath, an empty setting is read again on every access.
                    _MobileDetailedTempPath = NewTools.GetMobileGlobal("MobileDetailedTempPath", false).ToLower();
                }
                return _MobileDetailedTempPath;
            }
            set
            {
                _MobileDetailedTempPath = value;
            }
        }
        /// <summary>
        /// Breadcrumb separator, defaulting to " &amp;raquo; ".
        /// </summary>
        public static readonly string LocTemp = NewTools.GetNotNullOrEmpty(NewTools.GetAppWebConfig("loctemp", false), " &raquo; ");//面包屑

        /// <summary>
        /// Seconds that LoadNVTemp results stay cached; 0 turns that cache off.
        /// </summary>
        public static readonly int LoadNVTempCache = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("LoadNVTempCache", false), 0);
        ///<summary>
        /// 页面缓存缓存键
        ///</summary>
        public static readonly string NVCache = "NVCache_";
        ///<summary>
        /// 调用NVelocity模板引擎解析页面的缓存KEY
        ///</summary>
        public static readonly string CacheKey = NVCache + NVControlsTools.ExecutableTabName.Replace("|", " ");
        ///<summary>
        /// GetHtmlByTemp 页面缓存KEY前缀
        ///</summary>
        public static readonly string PageCaches = CacheKey + "_PageCaches";
        /// <summary>
        /// Limit on the position of a host's first dot in CheckIsMobileSite; it defaults to 4.
        /// </summary>
        public static readonly int MobileMaxIndex = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("MobileMaxIndex", false), 4);
        /// <summary>
        /// 图片前缀网址
        /// </summary>
        private static readonly string PictureDomain = NewTools.GetAppWebConfig("PictureDomain", false);
        private static readonly string MPictureDomain = NewTools.GetMobileGlobal("PictureDomain", false);
        /// <summary>
        /// Lowercased path fragment used by GetVelocityContext. An empty value means no request is
        /// treated as out.
        /// </summary>
        private static string IsOut = NewTools.GetAppWebConfig("IsOut", false).ToLower();
        public static string GetHtmlByTemp(string path, VelocityContext vltContext)
        {
            // Lowercased first, so the cache checks, the $curtemppath value and the file lookup
            // all use the lowercase path.
            path = path.ToLower();
            string Key = string.Empty;
            HttpContext Context = HttpContext.Current;
            Hashtable cs = null;
            string PageCaches = string.Empty;

            #region 调用NVelocity模板引擎解析页面的缓存
            // The page cache is used only with a request and $cache set to true. CacheInt above 1
            // enables the long-lived table, and developer mode turns that table off.
            bool Cache = CacheInt > 1;
            if ((Context != null) && (true.Equals(vltContext.Get("cache"))))
            {
                if (Cache)
                {
                    Cache = !IsIxtezoUpdate();
                }
                // Requests with four or more query parameters are neither read from nor written to
                // the page cache.
                if (Context.Request.QueryString.Count < 4)
                {
                    // Without the long-lived table, a short-lived entry is still used unless the
                    // developer config text contains "nocache=false".
                    if (Cache || isIxtezoUpdate.IndexOf("nocache=false") == -1)
                    {
                        bool IsMobile = GetIsMobile(Context, vltContext);
                        // The page key is the raw URL plus URLReWrite.GetKeys, prefixed with
                        // curdomain when set. The table key also keeps mobile and desktop output
                        // apart.
                        Key = Context.Request.RawUrl + URLReWrite.GetKeys(Context.Request);
                        PageCaches = NVTempHelp.PageCaches + "_IsMobile_" + IsMobile;
                        string curdomain = vltContext.Get("curdomain") as string;
                        if (!string.IsNullOrEmpty(curdomain))
                        { Key = curdomain + Key; }
                        if (Cache)
                        {
                            // Long-lived form: one Hashtable per mobile flag maps page keys to
                            // HTML.
                            cs = Context.Cache[PageCaches] as Hashtable;
                            if (cs != null)
                            {
                                string html = cs[Key] as string;
                                if (!string.IsNullOrEmpty(html))
                                    return html;
                            }
                        }
                        else
                        {
                            // Short-lived form: each page gets its own cache key and is kept for 4
                            // seconds below.
                            PageCaches = PageCaches + Cache.ToString() + Key;
                            string html = Context.Cache[PageCaches] as string;
                            if (!string.IsNullOrEmpty(html))
                            {
                                return html;
                            }
                        }
                    }
                }
            }
            #endregion
            string htl = "";
            // Paths that start with "http" are fetched and rendered as template text.
            if (path.IndexOf("http") == 0)
            {
                htl = GetHtmlByHttp(path, vltContext);
            }
            else
            {
                string root = "/";
                // root is the path up to its second-to-last slash and only picks the engine slot.
                // Example: "/tpl/a/b.html" has 3 slashes and the loop ends on the slash at 4,
                // giving root "/tpl" and curfolder "/tpl/a/"; "/b.html" keeps root "/".
                int count = GetCount(path, '/');
                if (count > 0)
                {
                    int ii = 0;
                    int io = 0;
                    for (int i = count; i > 1; i--)
                    {
                        ii = path.IndexOf('/', io);
                        io = ii + 1;
                    }
                    if (ii > 0)
                        root = path.Substring(0, ii);
                }
                string curfolder = "/";
                if (count > 0)
                {
                    curfolder = path.Substring(0, path.LastIndexOf('/') + 1);
                }
                // Templates can read their own path and folder as $curtemppath and $curfolder.
                vltContext.Put("curtemppath", path);
                vltContext.Put("curfolder", curfolder);
                htl = GetHtmlByTemp(root, path, vltContext);
            }
            if (!string.IsNullOrEmpty(PageCaches))
            {
                // $cache is read again after rendering, so a template can turn caching off for its
                // own output.
                if (true.Equals(vltContext.Get("cache")))
                {
                    if (Cache)
                    {
                        if (cs == null) cs = new Hashtable();
                        // Locks the table while replacing the entry. The table is then stored
                        // again with an expiry of NVControlsTools.CacheTimes minutes.
                        lock (cs)
                        {
                            object cshtml = cs[Key];
                            if (cshtml != null)
                                cs.Remove(Key);
                            cs.Add(Key, htl);
                        }
                        IXTEZO.ComUtls.AddCache(PageCaches, cs, DateTime.Now.AddMinutes(NVControlsTools.CacheTimes));
                    }
                    else
                    {
                        IXTEZO.ComUtls.AddCache(PageCaches, htl, DateTime.Now.AddSeconds(4));
                    }

                }
            }
            return htl;
        }
        /// <summary>
        /// NVelocity模板引擎解析文件模板
        /// </summary>
        /// <param name="templatdir">模板基本目录</param>
        /// <param name="path">要解析的文件相对路径</param>
        /// <param name="vltContext">VelocityContext设置参数</param>
        /// <returns></returns>
        public static string GetHtmlByTemp(string templatdir, string path, VelocityContext vltContext)
        {
            // Adds the shared entries and page objects, renders the file through the engine slot
            // for templatdir, then passes the output through Compress.
            NVTempHelp.SetVelocityContext(vltContext);
            NVTempHelp.SetPage(vltContext);
            VelocityEngine Engine = NVTempHelp.GetVelocityEngine(templatdir);
            string html = string.Empty;
            try
            {
                NVelocity.Template template = Engine.GetTemplate(path);
                using (System.IO.StringWriter writer = new System.IO.StringWriter())
                {
                    template.Merge(vltContext, writer);
                    html = NVTempHelp.Compress(writer.GetStringBuilder().ToString(), vltContext);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and rethrown as a plain Exception that carries only the
                // message.
                Log.Error(e);
                throw new Exception(e.Message);
            }
            return html;
        }
        ///<summary>
        /// NVelocity模板引擎解析网页
        ///</summary>
        ///<param name="website">要解析的网页地址</param>
        ///<param name="vltContext">VelocityContext设置参数</param>
        ///<returns></returns>
        public static string GetHtmlByHttp(string website, VelocityContext vltContext)
        {
            // Fetched bodies are kept in one Hashtable in the cache under HttpCacheKey, keyed by
            // the hash code of the trimmed, lowercased URL. Each URL is downloaded once until
            // ClearCache removes the table.
            Hashtable hs = IXTEZO.ComUtls.GetCache(HttpCacheKey) as Hashtable;
            if (hs == null) hs = new Hashtable();
            string html = string.Empty;
            string key = website.ToLower().Trim().GetHashCode().ToString();
            if (hs.ContainsKey(key))
                html = hs[key].ToString();
            else
            {
                NVEngine.Tools.WebClient wc = new NVEngine.Tools.WebClient();
                // The response body is decoded as UTF-8 before it is used as template text.
                wc.Encoding = System.Text.Encoding.UTF8;
                html = wc.OpenRead(website);
                lock (hs)
                {
                    if (!hs.ContainsKey(key))
                        hs.Add(key, html);
                }
                IXTEZO.ComUtls.AddCache(HttpCacheKey, hs);
            }
            NVTempHelp.SetPage(vltContext);
            // The fetched text is rendered as a Velocity template with the page objects added.
            return NVTempHelp.GetHtmlByString(html, vltContext);
        }

        private static readonly bool IsCompress = NewTools.GetAppWebConfig("Compress", false).Equals("true");

        public static string Compress(string html, VelocityContext vltContext)
        {
            return html;
        }

        public static void WatcherStrat()
        {
        }
        public static readonly bool IsVelocity = false;

    }
}
