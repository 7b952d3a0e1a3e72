/*
 * Renders an ASP.NET user control from an NVelocity template and writes its HTML into the template
 * output, optionally caching the markup. Render reads the directive arguments into a path, a
 * parameter dictionary and a cache flag, then hands them to LoadUserControl. LoadUserControl
 * builds a cache key from the path, the parameters and, for configured paths, selected
 * query-string values. On a miss the control is loaded into a throwaway Page, and SetControlValue
 * fills its public properties from the parameters. The page is then executed to a string, which is
 * stored under that key.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using NVelocity;
using NVelocity.Context;
using NVelocity.Runtime.Directive;
using NVelocity.Runtime.Parser.Node;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Reflection;
using IXTEZO;
using IXTEZO.Utls;
using NVEngine.Tools;

namespace NVEngine.Directive
{
    /// <summary>
    /// 执行自定义UserControl.调用: #usercontrol("userControl路径","Hashtable型的参数变量","是否缓存默认真,false关闭")
    /// 2007-7-2,添加LoadUserControlCacheKey缓存配置
    /// 2010-2-3,添加GetHashCode生产statickey.
    /// 2014-01-15 修复缓存结果不一致
    /// </summary>
    public class UserControlDirective : NVelocity.Runtime.Directive.Directive
    {
        /// <summary>
        /// Lazily built map from lowercased control path to the query-string names whose values
        /// must become part of that control's cache key.
        /// </summary>
        private static Dictionary<string, string[]> _UserControlCacheKey;
        public static Dictionary<string, string[]> UserControlCacheKey
        {
            get {
                if (_UserControlCacheKey == null)
                {
                    // Filled first, then published, so other requests never see a part of it.
                    Dictionary<string, string[]> cacheKeys = new Dictionary<string, string[]>();
                    // The LoadUserControlCacheKey setting holds entries separated by "$$", each
                    // "path||name1,name2"; for example "/uc/list.ascx||id,page" maps
                    // "/uc/list.ascx" to ["id","page"].
                    string key = NewTools.GetAppWebConfig("LoadUserControlCacheKey", false);
                    if (!string.IsNullOrEmpty(key))
                    {
                        string[] configLoadUserControlCacheKey = StringUtls.Split(key, "$$");
                        if (configLoadUserControlCacheKey != null)
                        {
                            foreach (string s in configLoadUserControlCacheKey)
                            {
                                string[] c = StringUtls.Split(s, "||");
                                // Entries that do not split into exactly a path and a name list
                                // are skipped.
                                if (c != null && c.Length == 2)
                                {
                                    string[] cc = c[1].Split(',');
                                    // Keys are lowercased to match the lookup in LoadUserControl;
                                    // a path listed twice makes Add throw, the table stays
                                    // unpublished and the next call builds it again.
                                    cacheKeys.Add(c[0].ToLower(), cc);
                                }
                            }
                        }
                    }
                    _UserControlCacheKey = cacheKeys;
                }
                return _UserControlCacheKey;
            }
        }
        public override string Name
        {
            // Templates call this directive as #usercontrol; the setter ignores assignments so the
            // name stays fixed.
            get { return "usercontrol"; }
            set { }
        }

        private HttpContext contex;

        public UserControlDirective() : base()
        {
            contex = HttpContext.Current;
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer, NVelocity.Runtime.Parser.Node.INode node)
        {
            // Argument 0, the control path, is required; the others are optional.
            if (node.ChildrenCount < 1) throw new NotSupportedException("Usercontrol directive error: 请设置好参数");
            //路径
            string path = node.GetChild(0).Value(context).ToString();
            HybridDictionary ht = null;
            bool cache = true;
            // Argument 1 may be the text "nocache" in any case, which turns caching off; a
            // HybridDictionary of property values; or any other value, whose text "false" turns
            // caching off. With a dictionary, an entry "nocache" equal to "true" turns caching
            // off, and a third argument, if present, decides alone: anything but "false" turns
            // caching back on.
            if (node.ChildrenCount > 1)
            {
                object obj = node.GetChild(1).Value(context);
                if (obj.ToString().ToLower().Equals("nocache"))
                {
                    cache = false;
                }
                else
                {
                    object obj2 = node.GetChild(1).Value(context);
                    ht = obj2 as HybridDictionary;
                    if (ht != null)
                    {
                        object bcache = ht["nocache"];
                        if (bcache != null && bcache.ToString().Equals("true")) cache = false;
                        if (node.ChildrenCount > 2)
                        {
                            cache = !node.GetChild(2).Value(context).ToString().Equals("false");
                        }
                        // The "nocache" entry is removed from the template's own dictionary so it
                        // is neither assigned as a property nor part of the cache key; the removal
                        // stays visible to the template afterwards.
                        ht.Remove("nocache");
                    }
                    else
                    {
                        cache = !obj2.ToString().Equals("false");
                    }
                }
            }
            writer.Write(LoadUserControl(path, ht, cache));
            return true;
        }


        /// <summary>
        /// Builds the parameter part of the cache key: "path-" followed by "key||value$$" per
        /// entry, or "null" without a dictionary. For path "~/a.ascx" and {id: 5} the result is
        /// "~/a.ascx-id||5$$". Entries appear in enumeration order, so the same values added in
        /// another order can give a different key.
        /// </summary>
        public static string GetHashCode(string path,HybridDictionary hd)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(path + "-");
            if (hd == null)
            {
                sb.Append("null");
            }
            else
            {
                foreach (object key in hd.Keys)
                {
                    sb.Append(key + "||" + hd[key] + "$$");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 加载UserControl
        /// </summary>
        /// <param name="path"></param>
        /// <param name="hd"></param>
        /// <param name="Cache"></param>
        /// <returns></returns>
        public static string LoadUserControl(string path,HybridDictionary hd,  bool Cache)
        {

            string mapPath = IOUtls.GetMapPath(path);
            // Only paths ending in ".ascx" are checked for an existing file; any other path goes
            // straight to LoadControl.
            if (path.EndsWith(".ascx") && !File.Exists(mapPath))
                throw new Exception("LoadUserControl:" + mapPath + "控件文件路径错误！");
            string staticHtml = string.Empty;
            string key = string.Empty;
            if (Cache)
            {
                key = NVTempHelp.NVCache + GetHashCode(path, hd);
                // '~' is trimmed from both ends and the text lowercased, so "~/UC/List.ascx" is
                // looked up as "/uc/list.ascx".
                string dataSign = path.ToLower().Trim('~');
                if (UserControlCacheKey.ContainsKey(dataSign))
                {
                    string[] cacheKey = UserControlCacheKey[dataSign];
                    // Query values come only from a Page handler; under any other handler the key
                    // gets no query part.
                    Page page = System.Web.HttpContext.Current.CurrentHandler as Page;
                    if (page != null)
                    {
                        for (int i = 0; i < cacheKey.Length; i++)
                        {
                            string p = page.Request.QueryString[cacheKey[i]];
                            // A missing parameter is written as "null": with configured name "id",
                            // a request without it adds "id||null$$" and one with id=7 adds
                            // "id||7$$", so the two are cached apart.
                            if (p == null) p = "null";
                            key += cacheKey[i] + "||" + p + "$$";
                        }
                    }
                }
                staticHtml = IXTEZO.ComUtls.GetCache(key) as string;
                // An empty cached string counts as a miss and the control is rendered again.
                if (!string.IsNullOrEmpty(staticHtml))
                {
                    return staticHtml;
                }
            }
            // The control is hosted in a new Page rather than the current request's page, so its
            // output can be captured into a string.
            Page pageHolder = new Page();
            UserControl uc = (UserControl)pageHolder.LoadControl(path);
            SetControlValue(uc, hd);
            pageHolder.Controls.Add(uc);
            using (StringWriter stringWriter = new StringWriter())
            {
                // With preserveForm true, the current request's query string and form stay
                // available to the executed page.
                HttpContext.Current.Server.Execute(pageHolder, stringWriter, true);
                staticHtml = stringWriter.ToString();
            }
            if (Cache)
            {
                // The key computed above, query part included, is reused so the next identical
                // request hits the cache.
                IXTEZO.ComUtls.AddCache(key, staticHtml);
            }
            return staticHtml;
        }

        public static void SetControlValue(UserControl ctrl, HybridDictionary hd)
        {
            // A null or empty dictionary leaves the control untouched.
            if (hd != null && hd.Count > 0)
            {
                // Any exception from a lookup, conversion or setter ends the loop at that key,
                // leaves later keys unassigned and is not passed on.
                try
                {
                    Type uType = ctrl.GetType();
                    PropertyInfo pi;
                    object value = null;
                    string vType;
                    int v;
                    foreach (object key in hd.Keys)
                    {
                        // The lookup uses the key text as given, so it must match the property
                        // name's case.
                        pi = uType.GetProperty(key.ToString());
                        if (pi != null)
                        {
                            value = hd[key];
                            vType = pi.PropertyType.ToString().ToLower();
                            // The type name is lowercased and cut to the part after its last dot,
                            // e.g. System.Int32 becomes "int32"; types not handled by the switch
                            // are skipped.
                            vType = vType.IndexOf(".") > 0 ? vType.Substring(vType.LastIndexOf('.') + 1) : vType;
                            if (value != null)
                            {
                                switch (vType)
                                {
                                    case "string":
                                        pi.SetValue(ctrl, hd[key], null);
                                        break;
                                    case "int":
                                    case "int32":
                                        v = ComUtls.ParseInt(value, -1);
                                        // Unparsable values parse to -1; zero or negative values
                                        // are not assigned, leaving the control's own default.
                                        if (v <= 0) break;
                                        pi.SetValue(ctrl, v, null);
                                        break;
                                    case "bool":
                                    case "boolean":
                                        pi.SetValue(ctrl, ComUtls.ParseBool(value.ToString(), false), null);
                                        break;
                                    case "datetime":
                                        pi.SetValue(ctrl, ComUtls.ParseDateTime(value.ToString()), null);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }


        #region 重写Type
        public override DirectiveType Type
        {
            // LINE marks a one-line directive with no body and no #end.
            get { return DirectiveType.LINE; }
        }
        #endregion
    }
}
