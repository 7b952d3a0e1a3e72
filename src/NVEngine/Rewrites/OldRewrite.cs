/*
 * Maps requested URLs to internal paths using rules read from an XML file named by the
 * OldRewritePath setting. The Rewrites property parses the file once into a shared table, treating
 * each rule either as a plain path matched by key or as a regular expression tried against the
 * path. ExecuteRewrite looks up the incoming path and rewrites the request to the PC or mobile
 * target, resolved against the application path by ResolveUrl.
 */
using System;
using System.Collections;
using System.Web;
using System.Xml;
using System.Text.RegularExpressions;
using NVEngine.Tools;
using IXTEZO;
using IXTEZO.Utls;
using NVelocity.Context;

namespace NVEngine.Rewrites
{
    /// <summary>
    /// URL重写类
    /// </summary>
    public class OldRewrite
    {
        private string _Url;
        private string _PcTo;
        private string _McTo;
        private bool _isRegular = false;
        private string regularKey;
        public string Url { get { return _Url; } set { _Url = value; } }
        public string PcTo { get { return _PcTo; } set { _PcTo = value; } }
        /// <summary>
        /// The mobile target falls back to the PC target when mcto is empty.
        /// </summary>
        public string McTo { get { return string.IsNullOrEmpty(_McTo)?_PcTo:_McTo; } set { _McTo = value; } }
        /// <summary>
        /// 是否正则替换
        /// </summary>
        public bool IsRegular { get { return _isRegular; } set { _isRegular = value; } }
        /// <summary>
        /// Literal text before the first capture group of a regex rule; ExecuteRewrite skips that
        /// regex when the path does not contain this text.
        /// </summary>
        public string RegularKey { get { return regularKey; } set { regularKey = value; } }

        private static Hashtable _Rewrites;
        private static readonly object RewritesLock = new object();
        /// <summary>
        /// Loaded once, by one request; others wait and then see the whole table.
        /// </summary>
        public static Hashtable Rewrites
        {
            get
            {
                if (_Rewrites == null)
                {
                    lock (RewritesLock)
                    {
                        if (_Rewrites != null) return _Rewrites;
                        string rewritePath = NewTools.GetAppWebConfig("OldRewritePath");
                        // initNumber is both the table capacity and the sign that a file is
                        // configured; 1 means no file, an empty table, and no rewriting at all.
                        int initNumber = string.IsNullOrEmpty(rewritePath) ? 1 : 10;
                        // Hashtable.Synchronized wraps the table so each single read or write
                        // takes a lock.
                        Hashtable rewrites = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable(initNumber));
                        if (rewrites.Count > 0) return rewrites;
                        // A table that fails to load is published as far as it got, and not loaded again.
                        try
                        {
                            if (initNumber > 1)
                            {
                                string xml = IOUtls.ReadFile(IOUtls.GetMapPath(rewritePath));
                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(xml);
                                XmlNode list = xmlDoc.SelectSingleNode("rewriteRules");
                                foreach (XmlNode rewriteNode in list.SelectNodes("rewrite"))
                                {
                                    OldRewrite rewrite = new OldRewrite();
                                    rewrite.Url = GetAttribute(rewriteNode.Attributes["url"]);
                                    // A leading '^' is stripped from targets so they begin with
                                    // the path or '~'.
                                    rewrite.PcTo = GetAttribute(rewriteNode.Attributes["to"]).TrimStart('^');
                                    rewrite.McTo = GetAttribute(rewriteNode.Attributes["mcto"]);
                                    string rootPrefix = "^~/";
                                    int i = rewrite.Url.IndexOf(rootPrefix);
                                    //替换路径
                                    if (i == 0)
                                    {
                                        // For example "^~/news/(\d+)\.aspx" becomes
                                        // "^/news/(\d+)\.aspx", matching the rooted request path.
                                        rewrite.Url = "^/" + rewrite.Url.Substring(rootPrefix.Length);
                                    }
                                    // A rule counts as a regex when its URL has "(\" after the
                                    // first character or its target uses "$1" after the first
                                    // character.
                                    i = rewrite.Url.IndexOf("(\\");
                                    //是否正则替换
                                    if (i > 0 || rewrite.PcTo.IndexOf("$1")>0)
                                    {
                                        rewrite.IsRegular = true;
                                        //获得关键字
                                        if (i > 2)
                                        {
                                            // With "^/news/(\d+)\.aspx", "(\" is at index 7, so
                                            // RegularKey becomes "/news/"; a group at index 1 or 2
                                            // leaves no key, and that regex is then tried on every
                                            // path.
                                            rewrite.regularKey = rewrite.Url.Substring(0, i).TrimStart('^').ToLower();
                                        }
                                    }
                                    // Plain rules lose a leading '~' and a trailing '$' and are
                                    // lowercased; ExecuteRewrite compares them to the path by
                                    // exact equality.
                                    if(!rewrite.IsRegular)
                                        rewrite.Url = rewrite.Url.TrimStart('~').TrimEnd('$').ToLower();

                                    // Regex rules are keyed by their pattern text; a URL listed
                                    // twice makes Add throw, which ends loading.
                                    rewrites.Add(rewrite.Url, rewrite);
                                }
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
        private static string GetAttribute(XmlAttribute attr)
        {
            return attr == null ? string.Empty : attr.Value;
        }

        /// <summary>
        /// 获取重写成正常URL
        /// </summary>
        /// <param name="appPath">应用程序当前路径</param>
        /// <param name="url">URL</param>
        /// <returns></returns>
        public static string ResolveUrl(string appPath, string url)
        {
            // With appPath "/app", "~/news/1.aspx" gives "/app/news/1.aspx" and "~x" gives
            // "/app/x"; with appPath "/", "~/x" gives "/x"; "~" alone gives appPath; text not
            // starting with '~' is returned as is.
            if (url.Length == 0 || url[0] != '~') return url;// Avoid work :)
            else if (url.Length == 1) return appPath;
            else if (url[1] == '/' || url[1] == '\\')
            {
                if (appPath.Length > 1) return appPath + "/" + url.Substring(2);
                else return "/" + url.Substring(2);
            }
            else
            {
                if (appPath.Length > 1) return appPath + "/" + url.Substring(1);
                else return appPath + url.Substring(1);
            }
        }

        /// <summary>
        /// 执行URL重写
        /// </summary>
        /// <param name="context"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExecuteRewrite(HttpContext context,bool isMobile, string path,string rewriteurlext)
        {
            // Rules are consulted only when the extension occurs after position 0 of the path and
            // the table holds at least one rule.
            if (path.IndexOf(rewriteurlext) > 0 && Rewrites.Count > 0)
            {
                OldRewrite rewrite = Rewrites[path] as OldRewrite;
                // A plain rule found by its key applies at once; otherwise the rules are tried in turn.
                if (rewrite != null)
                    context.RewritePath(ResolveUrl(context.Request.ApplicationPath, isMobile ? rewrite.McTo : rewrite.PcTo));
                else
                {
                    //循环获得符合的规则
                    foreach (DictionaryEntry de in Rewrites)
                    {
                        rewrite = de.Value as OldRewrite;
                        // Hashtable order is not the file order, so when several rules fit a path,
                        // which one wins is not fixed.
                        if (rewrite.IsRegular)
                        {
                            if (!string.IsNullOrEmpty(rewrite.RegularKey))
                            {
                                if (path.IndexOf(rewrite.RegularKey) == -1) continue;
                            }
                            // A new Regex is built from the pattern for every rule tried on every
                            // request.
                            Regex r = new Regex(rewrite.Url, RegexOptions.IgnoreCase);
                            if (r.IsMatch(path))
                            {
                                // The replacement runs on the request's own Path rather than on
                                // the path argument, and the first matching rule ends the search.
                                string newPath = ResolveUrl(context.Request.ApplicationPath, r.Replace(context.Request.Path, isMobile ? rewrite.McTo : rewrite.PcTo));
                                context.Trace.Write("ModuleRewriter", "Rewriting URL to " + newPath);
                                context.RewritePath(newPath);
                                break;
                            }
                        }
                        else if (path.Equals(de.Key))
                        {
                            context.RewritePath(ResolveUrl(context.Request.ApplicationPath, isMobile ? rewrite.McTo : rewrite.PcTo));
                            break;
                        }
                    }
                }
            }
            // Returns false in every case, including after a rewrite.
            return false;
        }
    }
}
