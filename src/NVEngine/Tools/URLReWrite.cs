/*
 * Serves a request from cached output, an encrypted redirect, or a rewrite rule, and reports
 * whether it was handled. ReadCache builds a cache key from the raw URL plus configured request
 * values from GetKeys and looks it up in a Hashtable held in the ASP.NET cache, chosen by the
 * mobile flag. A static HybridDictionary, filled through AddToMap, is shared by every caller in
 * the application.
 */
using System;
using System.Collections;
using System.Web;
using IXTEZO.Utls;
using System.Text.RegularExpressions;
using IXTEZO.OConfig;
using System.Collections.Specialized;

namespace NVEngine.Tools
{
    /// <summary>
    ///URLReWrite
    /// </summary>
    public class URLReWrite
    {
        public URLReWrite()
        {
            
        }

        /// <summary>
        /// Captures one or more comma-separated four-digit groups after a hyphen, followed by any
        /// single character; "-1234,5678." captures "1234,5678".
        /// </summary>
        public static readonly Regex SidRegex = new Regex("-(\\d{4}(,\\d{4})*).");
        /// <summary>
        /// Captures the digits between a hyphen and the rewrite extension at the end of the path.
        /// </summary>
        public static readonly Regex PageRegex = new Regex("-(\\d+)" + Common.ReWriteUrlExt + "$");
        private static HybridDictionary _UrlMap = new HybridDictionary();
        public static HybridDictionary UrlMap
        {
            get { return _UrlMap; }
            // Non-null values are ignored, and assigning null clears the map, so the instance
            // itself is never replaced.
            set
            {
                if (value == null)
                    _UrlMap.Clear();
            }
        }
        /// <summary>
        /// With Keys "a,b", a=1 and b absent, this returns "###a:1###b:", because a missing value
        /// formats as empty.
        /// </summary>
        public static string GetKeys(HttpRequest request)
        {
            if (!string.IsNullOrEmpty(Keys))
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (string key in Keys.Split(','))
                    sb.AppendFormat("###{0}:{1}", key, request[key]);
                return sb.ToString();
            }
            return string.Empty;

        }
        /// <summary>
        /// Read once, when the type is initialized.
        /// </summary>
        private static string Keys = NewTools.GetAppWebConfig("RequestKeys", false);
        /// <summary>
        /// 检查是否有缓存
        /// </summary>
        public static bool ReadCache(HttpContext context, bool isMobile)
        {
            string rawUrl = context.Request.RawUrl;
            string rawPath = context.Request.Url.AbsolutePath.ToLower();
            int queryCount = context.Request.QueryString.Count;
            // Four or more query parameters skip both the cache and the redirect and go straight
            // to the rewrite rules.
            if (queryCount < 4)//参数过多不使用缓存
            {
                #region 读取缓存
                if (NVTempHelp.CacheInt > 1 && string.IsNullOrEmpty(context.Request["nocache"]))
                {
                    Hashtable urlMap = context.Cache[NVTempHelp.PageCaches + "_IsMobile_" + isMobile] as Hashtable;
                    string page = string.Empty;
                    // Appending the GetKeys suffix gives the same URL a separate entry for each
                    // combination of configured request values.
                    if (urlMap != null && !string.IsNullOrEmpty(page = urlMap[rawUrl + GetKeys(context.Request)] as string))
                    {
                        // A value ending in ".html" is a path to rewrite to; any other value is
                        // full page content written out directly.
                        if (page.EndsWith(".html"))
                            context.RewritePath(page);
                        else
                        {
                            context.Response.Clear();
                            context.Response.Write(page);
                            context.Response.End();
                        }
                        return true;
                    }
                }
                #endregion
                #region 跳转Url
                // The whole query string without its leading '?' is the encrypted target.
                if (queryCount == 1 && rawPath.Equals("/redirect" + Common.ReWriteUrlExt))
                {
                    string url = context.Request.Url.Query.TrimStart('?');
                    if (!string.IsNullOrEmpty(url))
                    {
                        url = IXTEZO.Utls.StringUtls.Encryption.Decrypt(url, true);
                        if (url.StartsWith("http") || url.StartsWith("www"))
                        {
                            context.Response.Redirect(url.StartsWith("www") ? "http://" + url : url, true);
                            context.Response.End();
                            return true;
                        }
                    }
                }
                #endregion
            }

            if (Rewrites.Rewrite.ExecuteRewrite(context, isMobile))
                return true;
            return false;
        }
        /// <summary>
        /// Removing first lets a duplicate key replace its entry, where a plain Add would throw.
        /// </summary>
        public static void AddToMap(string key, string page)
        {
            if (UrlMap.Contains(key))
                UrlMap.Remove(key);
            UrlMap.Add(key, page);
        }

    }
}
