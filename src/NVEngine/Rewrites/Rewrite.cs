/*
 * Rewrites requested URLs to internal targets using rules read from /Config/URLOverride.config,
 * which may itself be an NVelocity template. The Rewrites property loads the file once into a
 * shared dictionary keyed by lowercased URL. Each Rewrite and its PC and mobile RewriteSub targets
 * are filled by matching element names to public properties and converting the text with SetValue.
 * ExecuteRewrite turns the request path into a rule key, strips an optional page number and picks
 * the target for the device. It then rewrites, redirects or transfers to that target, carrying
 * over the page number and query string.
 */
using System;
using System.Web;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using NVEngine.Tools;
using IXTEZO;
using IXTEZO.Utls;
using IXTEZO.OConfig;
using NVelocity;
using NVelocity.Context;

namespace NVEngine.Rewrites
{
    /// <summary>
    /// URL重写类
    /// </summary>
    public class Rewrite
    {
        
        /// <summary>
        /// One target of a rule: the URL to go to, how to get there (Mode) and per-target options;
        /// fields start at defaults, which elements missing from the config leave in place.
        /// </summary>
        public class RewriteSub
        {
            private string _Url = string.Empty;
            /// <summary>
            /// ExecuteRewrite handles "rewritepath", "redirect" and "transfer"; any other mode does
            /// nothing but still counts as handled.
            /// </summary>
            private string _Mode = "rewritepath";
            private bool _IsHtml=false;
            private string _OtherTemp = string.Empty;
            private int _TempIndex = 1;
            private string _Styles = string.Empty;
            private string _Jss = string.Empty;
            private bool? _Cache;
            /// <summary>
            /// Nullable flags keep "not set" apart from false; ExecuteRewrite acts only when
            /// NotMatch is true.
            /// </summary>
            private bool? _NotMatch;
            private string _Location = string.Empty;
            public string Url { get { return _Url; } set { _Url = value; } }
            public bool IsHtml { get { return _IsHtml; } set { _IsHtml = value; } }
            public string Mode { get { return _Mode; } set { _Mode = value; } }
            public string OtherTemp { get { return _OtherTemp; } set { _OtherTemp = value; } }
            public int TempIndex { get { return _TempIndex; } set { _TempIndex = value; } }
            public string Styles { get { return _Styles; } set { _Styles = value; } }
            public string Jss { get { return _Jss; } set { _Jss = value; } }
            public bool? Cache { get { return _Cache; } set { _Cache = value; } }
            public bool? NotMatch { get { return _NotMatch; } set { _NotMatch = value; } }
            public string Location { get { return _Location; } set { _Location = value; } }
        }

        private string _Url;
        private RewriteSub _PcTo;
        private RewriteSub _McTo;
        private string _PcToMcMode;
        private string _DefaultTitle;
        private string _DefaultMetaKeyword;
        private string _DefaultMetaDescription;
        private bool? _AddTitlePostfix = true;
        private bool? _AddDefaultMetaKeyword = true;
        private bool? _AddDefaultMetaDescription = true;
        public string Url { get { return _Url; } set { _Url = value; } }
        public RewriteSub PcTo { get { return _PcTo; } set { _PcTo = value; } }
        public RewriteSub McTo { get { return _McTo; } set { _McTo = value; } }
        public string PcToMcMode { get { return _PcToMcMode; } set { _PcToMcMode = value; } }
        public string DefaultTitle { get { return _DefaultTitle; } set { _DefaultTitle = value; } }
        public string DefaultMetaKeyword { get { return _DefaultMetaKeyword; } set { _DefaultMetaKeyword = value; } }
        public string DefaultMetaDescription { get { return _DefaultMetaDescription; } set { _DefaultMetaDescription = value; } }

        public bool? AddTitlePostfix { get { return _AddTitlePostfix; } set { _AddTitlePostfix = value; } }
        public bool? AddDefaultMetaKeyword { get { return _AddDefaultMetaKeyword; } set { _AddDefaultMetaKeyword = value; } }
        public bool? AddDefaultMetaDescription { get { return _AddDefaultMetaDescription; } set { _AddDefaultMetaDescription = value; } }


        /// <summary>
        /// Starts empty; after the first load it always holds at least the sentinel entry, so Count
        /// == 0 means the table is not loaded yet.
        /// </summary>
        private static Dictionary<string, Rewrite> _Rewrites = new Dictionary<string, Rewrite>();
        public static Dictionary<string, Rewrite> Rewrites
        {
            get {

                if (_Rewrites.Count == 0)
                {
                    // The lock object is the empty startup dictionary, which the loaded table then
                    // replaces; requests after that see Count > 0 and never take the lock.
                    lock (_Rewrites)
                    {
                        string path = "/Config/URLOverride.config";
                        // Checked again under the lock, so a request that waited while another
                        // loaded the table returns that table.
                        if (_Rewrites.Count > 0) return _Rewrites;
                        // Filled first, then published, so other requests never read a part of it; a file
                        // that fails to load leaves the rules read so far, and is not read again.
                        Dictionary<string, Rewrite> rewrites = new Dictionary<string, Rewrite>();
                        // The sentinel entry, under the file path with a null rule, keeps Count
                        // above zero even when the file has no rules or fails, so the file is not
                        // read again; ExecuteRewrite treats Count < 2 as having no rules.
                        rewrites.Add(path,null);
                        try
                        {
                            string xml = IOUtls.ReadFile(IOUtls.GetMapPath(path));
                            XmlDocument xmlDoc = new XmlDocument();
                            // When the file is an NVelocity template it is rendered first; if
                            // rendering throws, the error is logged and the unrendered text is
                            // parsed instead.
                            if (NewTools.IsNVTempHtml(xml))
                            {
                                try
                                {
                                    VelocityContext mcontext = new VelocityContext();
                                    NVTempHelp.SetVelocityContext(mcontext);
                                    xml = NVTempHelp.GetHtmlByString(xml, mcontext);
                                }
                                catch (Exception e) { Log.Error(e); }

                            }
                            xmlDoc.LoadXml(xml);
                            XmlNode list = xmlDoc.SelectSingleNode("Rewrites");
                            Type tRewrite = typeof(Rewrite);
                            Type tRewriteSub = typeof(Rewrite.RewriteSub);
                            // Property lookups are cached per element name under "Rewrite_" or
                            // "RewriteSub_" prefixes so the two types' names do not collide; names
                            // with no matching property are looked up again each time.
                            Dictionary<string, PropertyInfo> ps = new Dictionary<string, PropertyInfo>();
                            foreach (XmlNode rewriteNode in list.SelectNodes("Rewrite"))
                            {
                                Rewrite rewrite = new Rewrite();
                                foreach (XmlNode subNode in rewriteNode.ChildNodes)
                                {
                                    string key = subNode.Name.ToLower();
                                    // Top-level values are taken as InnerXml, keeping nested
                                    // markup and entity escapes as written, whereas target values
                                    // below use InnerText.
                                    string value = subNode.InnerXml.Trim();
                                    PropertyInfo pi = null;
                                    string psKey = "Rewrite_" + key;
                                    if (ps.ContainsKey(psKey))
                                    {
                                        pi = ps[psKey];
                                    }
                                    else
                                    {
                                        // Element names match properties case-insensitively, so
                                        // <DefaultTitle> and <defaulttitle> set the same property;
                                        // elements with no matching property are ignored.
                                        pi = tRewrite.GetProperty(key, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                                        if (pi != null)
                                            ps.Add(psKey, pi);
                                    }
                                    if (pi != null)
                                    {
                                        // <PcTo> and <McTo> hold child elements that fill a new
                                        // RewriteSub, e.g.
                                        // <PcTo><Url>/news.aspx</Url><Mode>redirect</Mode></PcTo>.
                                        if (key.Equals("pcto") || key.Equals("mcto"))
                                        {
                                            RewriteSub sub = new RewriteSub();
                                            foreach (XmlNode sNode in subNode.ChildNodes)
                                            {
                                                string subKey = sNode.Name.ToLower();
                                                string subValue = sNode.InnerText.Trim();
                                                PropertyInfo subPi = null;
                                                string subPsKey = "RewriteSub_" + subKey;
                                                if (ps.ContainsKey(subPsKey))
                                                {
                                                    subPi = ps[subPsKey];
                                                }
                                                else
                                                {
                                                    subPi = tRewriteSub.GetProperty(subKey, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                                                    if (subPi != null)
                                                        ps.Add(subPsKey, subPi);
                                                }
                                                if (subPi != null)
                                                {
                                                    SetValue(subPi, sub, subValue);
                                                }
                                            }
                                            // The RewriteSub already has the property's own type,
                                            // so SetValue assigns it without conversion.
                                            SetValue(pi, rewrite, sub);
                                        }
                                        else
                                        {
                                            SetValue(pi, rewrite, value);
                                        }
                                    }
                                }
                                // Every rule needs a Url element; without one, ToLower throws,
                                // loading stops and only the rules read so far are published.
                                string urlKey = rewrite.Url.ToLower();
                                // A URL listed again replaces the earlier rule, so the last one in
                                // the file wins.
                                if (rewrites.ContainsKey(urlKey))
                                    rewrites.Remove(urlKey);
                                rewrites.Add(urlKey, rewrite);
                            }
                        }
                        finally
                        {
                            _Rewrites = rewrites;
                        }
                    }
                }
                return _Rewrites;
            }
        }


        /// <summary>
        /// Assigns value to the property: a value already of the property's type is used as is, and
        /// anything else goes through NewTools.StringToObject on its text. A null input or a null
        /// conversion result leaves the property unchanged, and an exception from the setter is not
        /// passed on.
        /// </summary>
        public static void SetValue(PropertyInfo pi, object obj, object value)
        {
            if (value == null) return;
            object result = null;
            if (pi.PropertyType.Equals(value.GetType()))
            {
                result = value;
            }
            else
            {
                result = NewTools.StringToObject(pi.PropertyType, value.ToString());
            }
            if (result != null)
                try
                {
                    pi.SetValue(obj, result, null);
                }
                catch
                {
                }
        }

        /// <summary>
        /// 执行URL重写
        /// </summary>
        /// <param name="context"></param>
        /// <param name="isMobile"></param>
        /// <returns></returns>
        public static bool ExecuteRewrite(HttpContext context, bool isMobile)
        {
            #region 过期
            // With only the sentinel present there are no rules to apply.
            if (Rewrites.Count < 2) return false;
            Uri uri = context.Request.Url;
            // The path is lowercased to match the lowercased rule keys.
            string path = uri.AbsolutePath.ToLower();
            int page = 1;
            if (path.EndsWith(Common.ReWriteUrlExt))
            {
                string rulePath = path;
                // Only a path containing '-' is tested against URLReWrite.PageRegex. The matched
                // text is replaced by the extension to form the rule key, and group 1 gives the
                // page number, which stays 1 if it does not parse.
                if (rulePath.Contains("-"))
                {
                    Match pageMatch = URLReWrite.PageRegex.Match(path);
                    if (pageMatch.Success)
                    {
                        rulePath = path.Replace(pageMatch.Value, Common.ReWriteUrlExt);
                        page = IXTEZO.ComUtls.ParseInt(pageMatch.Groups[1].Value, page);
                    }
                }
                if (Rewrites.ContainsKey(rulePath))
                {
                    Rewrite rewrite = Rewrites[rulePath];
                    // The sentinel entry holds null, so this check keeps a lookup of that key from
                    // failing.
                    if (rewrite != null)
                    {
                        RewriteSub target = isMobile ? rewrite.McTo : rewrite.PcTo;
                        // A device without its own target uses the other one, unless that target
                        // is marked NotMatch, in which case no rewrite happens; NotMatch is
                        // checked only on this fallback.
                        if (target == null)
                        {
                            if (isMobile)
                            {
                                target = rewrite.PcTo;
                            }
                            else
                            {
                                target = rewrite.McTo;
                            }
                            if (target != null) 
                            {
                                if (target.NotMatch == true)
                                    return false;                               
                            }
                        }
                        if (target != null)
                        {
                            string newPath = target.Url;
                            // For page 3 and target "/list.aspx" this gives "/list.aspx?page=3",
                            // or "/list.aspx?c=1&page=3" when the target already has a query.
                            if (page > 1)
                                newPath += (newPath.LastIndexOf('?') > 0 ? "&" : "?") + "page=" + page;

                            string query = context.Request.QueryString.ToString();
                            if (!string.IsNullOrEmpty(query))
                            {
                                // The incoming query follows the page, e.g.
                                // "/list.aspx?page=3&id=5" for a request carrying "?id=5".
                                newPath += (newPath.IndexOf('?') > 0 ? "&" : "?") + query;
                            }

                            switch (target.Mode.ToLower())
                            {
                                case "rewritepath":
                                    context.RewritePath(newPath);
                                    break;
                                case "redirect":
                                    context.Response.Redirect(newPath);
                                    break;
                                case "transfer":
                                    // GetScripts and GetStyles are called with true before the
                                    // transfer. Server.Transfer with preserveForm false clears the
                                    // form and query collections, so the target sees only the
                                    // query carried in newPath.
                                    NewTools.GetScripts(true);
                                    NewTools.GetStyles(true);
                                    context.Server.Transfer(newPath, false);
                                    break;
                                default:
                                    break;
                            }
                            // Returns true once a target is found, whatever the mode; an unknown
                            // mode returns true without changing the request.
                            return true;
                        }
                    }
                }
            }
            #endregion
            return false;
        }

    }
}
