/*
 * Runs SQL written in templates against the database after screening it, and caches small results
 * in the shared cache. GetDataTable returns a cached table when allowed; otherwise it checks the
 * text with ProcessSqlStr, adjusts it for the provider and runs it. When caching is on, it stores
 * the result and keeps the number of cached queries bounded through the CacheKeys list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using NVelocity;
using BlueCrystal.Data;
using IXTEZO;

namespace NVEngine.Tools
{
    public class NVControlsTools
    {
        #region 缓存
        /// <summary>
        /// Prefix, after NVTempHelp.NVCache, of every cache key holding a query result; CacheKeys
        /// finds results by it.
        /// </summary>
        public const string CACHEKEY = "_SQL_CACHE_KEY__";
        /// <summary>
        /// The table list after from or join: "tbnews a, tbnewscolumn as b" in group 2.
        /// </summary>
        private static readonly Regex TabNameRegex = new Regex(@"(from|join)\s+([^\s,]+(?:\s+(?:as\s+)?(?!join\b)\w+)?(?:\s*,\s*[^\s,]+(?:\s+(?:as\s+)?(?!join\b)\w+)?)*)", RegexOptions.IgnoreCase);
        private static readonly object CacheKeysLock = new object();
        /// <summary>
        /// Pipe-separated list of tables and views that queries may read. The ExecutableTabName
        /// setting is appended, and ProcessSqlStr adds a closing '|' so the last configured name
        /// also matches.
        /// </summary>
        public static readonly string ExecutableTabName = string.Concat(
            "|tbproduct|tbproductcolumn|tbproject|tbprojectcolumn|tbnews|tbnewscolumn|tbagent|tbagentcolumn|tbhelp|",
            "tbhelpcolumn|tbad|tbvideo|tbvideocolumn|tbdownload|tbdownloadcolumn|tbagentapply|tbcomment|tbtag|",
            "tbproductattribute|tbproductattributecolumn|tbproductattributevalue|tbproductdetailextend|",
            "tbproductextendattribute|tbprojectattribute|tbprojectattributecolumn|tbprojectattributevalue|",
            "tbprojectdetailextend|tbprojectviewedhistory|vw_product|vw_productcolumn|vw_project|vw_projectcolumn|",
            "vw_news|vw_newscolumn|vw_agent|vw_agentcolumn|vw_help|vw_helpcolumn|vw_ad|vw_video|vw_download|",
            "vw_downloadcolumn|vw_all|vw_downloadattributecolumn|vw_downloadattributevalue|vw_downloadviewedhistory|",
            "vw_job|vw_keywordcolumn|vw_productattributecolumn|",
            "vw_productattributevalue|vw_productviewedhistory|vw_projectattributecolumn|vw_projectattributevalue|",
            "vw_projectviewedhistory|vw_tag|vw_tagcolumn|vw_video|tbfriendlink|vw_friendlink|tbmenu|tbnvcontrols|",
            "tbleaveword|tbmarticle|tbmarticlecolumn|vw_marticle|vw_marticlecolumn|tbmproduct|tbmproductcolumn|vw_mproduct|",
            "vw_mproductcolumn|tbjob|vw_job|tbjobcolumn|",
            NewTools.GetAppWebConfig("ExecutableTabName", false));
        /// <summary>
        /// A query is rejected if any of these fragments appears anywhere in its lowercased text;
        /// the check is a plain substring search, so '+' is matched as a literal character.
        /// </summary>
        public static readonly string[] SqlStrs = ("exec|insert+|select+|delete|update|mid|master+|truncate|" +
            "declare|drop+|drop+table|creat+|create|exec+|insert|delete+|update+|+master+|truncate+|declare+|" +
            "drop+table|creat+table").Split('|');
        /// <summary>
        /// Collapses a doubled "and": "where and id=1" becomes "where id=1", and "a=1 and and b=2"
        /// becomes "a=1 and b=2".
        /// </summary>
        public static readonly Regex AndRegex = new Regex(@"(where|and)(\s*and)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches the first "select" together with any "top n" after it; group 2 is n, or empty
        /// when there is no top.
        /// </summary>
        public static readonly Regex TopRegex = new Regex(@"select(\s+top\s+(\d+))*", RegexOptions.IgnoreCase);
        /// <summary>
        /// Number of cached results at which the oldest Differ entries are dropped; defaults to 20.
        /// </summary>
        private static int MaxCacheData = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("MaxCacheData", false), 20);
        /// <summary>
        /// DefaultTop is the row limit added to queries without one, default 50; CacheTimes is the
        /// minutes a cached result or key list lives, default 20.
        /// </summary>
        private static int DefaultTop = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("DefaultTop", false), 50);
        public static readonly int CacheTimes = IXTEZO.ComUtls.ParseInt(NewTools.GetAppWebConfig("CacheTimes", false), 20);
        public static readonly int Differ = 15;
        private static bool DefaultCache = NewTools.GetAppWebConfig("DefaultCache", false).Equals("true");
        /// <summary>
        /// Expects lowercased text starting with "select " or "from ". For "select * from tbnews a,
        /// tbnewscolumn as b", group 2 is "tbnews a, tbnewscolumn as b", whose first words "tbnews"
        /// and "tbnewscolumn" are both listed, so the query passes. A query with no from or join
        /// passes the table check.
        /// </summary>
        public static bool ProcessSqlStr(string sql)
        {
            if (sql.IndexOf("select ") != 0 && sql.IndexOf("from ") != 0)
            {
                return false;
            }
            foreach (String s in SqlStrs)
            {
                if (sql.IndexOf(s) > -1) return false;
            }
            for (Match tabNameMatch = TabNameRegex.Match(sql); tabNameMatch.Success; tabNameMatch = tabNameMatch.NextMatch())
            {
                string tableList = tabNameMatch.Groups[2].Value;
                string[] tabNames = tableList.Split(',');
                for (int i = 0, len = tabNames.Length; i < len; i++)
                {
                    string tabName = Regex.Split(tabNames[i].Trim(), @"\s+")[0];
                    // Besides the listed names, any table whose name starts with "tbgeneration_"
                    // is accepted.
                    if((ExecutableTabName + "|").IndexOf("|" + tabName + "|")==-1 && tabName.IndexOf("tbgeneration_")!=0)
                        return false;
                }
            }
            return true;
        }
        public static List<string> CacheKeys
        {
            get
            {
                // The key list is itself cached, under the whitelist text with spaces in place of
                // pipes, and expires after CacheTimes minutes.
                string cacheName = ExecutableTabName.Replace("|", " ");
                List<string> keys = IXTEZO.ComUtls.GetCache(cacheName) as List<string>;
                if (keys == null)
                {
                    // A missing list is rebuilt by scanning the whole runtime cache for
                    // query-result keys.
                    keys = new List<string>();
                    IDictionaryEnumerator cacheEnum = System.Web.HttpRuntime.Cache.GetEnumerator();
                    string _cacheKey = NVTempHelp.NVCache + CACHEKEY;
                    while (cacheEnum.MoveNext())
                    {
                        string key = cacheEnum.Key.ToString();
                        if (key.StartsWith(_cacheKey))
                        {
                            keys.Add(key);
                        }
                    }
                    IXTEZO.ComUtls.AddCache(cacheName, keys, DateTime.Now.AddMinutes(CacheTimes));
                }
                return keys;
            }
        }
        #endregion

        /// <summary>
        /// SQL过滤
        /// </summary>
        /// <param name="value">要过滤的字符串</param>
        /// <returns></returns>
        public static string MashSQL(string value)
        {
            // Doubles single quotes, splits "0x" and replaces ';' with the full-width '；', so
            // "O'Brien;" becomes "O''Brien；".
            return value == null ? "" : value.Replace("'", "''").Replace("0x", "0 x").Replace(";", "；");
        }
        public static DataTable GetDataTable(string sql)
        {
            // Caching follows the DefaultCache setting and is on only when that setting is exactly
            // "true".
            return GetDataTable(sql, DefaultCache);
        }
        /// <summary>
        /// 查询数据库
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static DataTable GetDataTable(string sql, bool cache)
        {
            DataTable result = null;
            string cacheKey = "";
            if (cache)
            {
                // The key uses the SQL text as passed in, before any rewriting below, and a cached
                // table is returned before the text is screened.
                cacheKey = NVTempHelp.NVCache + CACHEKEY + sql;
                result = IXTEZO.ComUtls.GetCache(cacheKey) as DataTable;
                if (result != null)
                {
                    return result;
                }
            }
            // Same "0x" and ';' handling as MashSQL, without the quote doubling.
            sql = sql.Replace("0x", "0 x").Replace(";", "；");
            string lowerSql = sql.ToLower();
            if (ProcessSqlStr(lowerSql))
            {
                #region 查询优化处理
                try { 
                sql = AndRegex.Replace(sql, "$1");

                Match topMatch = TopRegex.Match(sql);
                string defaultTop = DefaultTop.ToString();
                bool mysql = IXTEZO.Utls.MQuery.GetProviderName().Equals("mysql");
                if (topMatch.Success)
                {
                    string top = topMatch.Groups[2].Value;
                    if (mysql)
                    {
                        if (!string.IsNullOrEmpty(top))
                            defaultTop = top;
                        // On MySQL, "select top 10 * from tbnews" becomes "select  * from tbnews
                        // limit 10", and a query without top gets the DefaultTop value;
                        // string.Replace changes every occurrence of the matched text, not only
                        // the first.
                        sql = sql.Replace(topMatch.Groups[0].Value, "select ") + " limit " + defaultTop;
                    }
                    else
                    {
                        // On other providers, a select without top becomes "select top 50" with
                        // the default limit, and an existing top is left alone.
                        if (string.IsNullOrEmpty(top))
                            sql = sql.Replace(topMatch.Groups[0].Value, "select top " + defaultTop);
                    }
                }
                // On MySQL, getdate() is replaced by a quoted local timestamp to the minute; only
                // the spellings "getdate()" and "GetDate()" are replaced.
                if (mysql && lowerSql.IndexOf("getdate()") > 0)
                {
                    string getdatestr = string.Format("'{0}'", DateTime.Now.ToString("yyyy-MM-dd HH:mm:00"));
                    sql = sql.Replace("getdate()", getdatestr);
                    sql = sql.Replace("GetDate()", getdatestr);
                }
                result = DbSession.Default.FromSql(sql).ToDataTable();
                int rows = result.Rows.Count;
                // Results of more than 30 rows are never cached.
                if (rows > 30)
                {
                    cache = false;
                }
                else if (rows == 0 && NVTempHelp.IsDevelopment())
                {
                    Log.Info("没查询到数据的SQL：" + sql);
                }
                }
                catch (Exception ex)
                {
                    if (NVTempHelp.IsDevelopment())
                    {
                        Log.Info("查询失败：" + ex.Message);
                        Log.Info("SQL：" + sql);
                    }
                    result = new System.Data.DataTable();
                    // The error is passed on as NotSupportedException, so nothing is cached for a
                    // failed query.
                    throw new NotSupportedException("GetDataTable Error: " + ex.Message);
                }
                #endregion
            }
            else if (NVTempHelp.IsDevelopment())
            {
                Log.Info("过滤掉了的SQL：" + sql);
            }
            // A query rejected by the screening yields an empty table, which is still cached when
            // caching is on.
            if (result == null) result = new DataTable();
            if (cache)
            {
                lock (CacheKeysLock)
                {
                    // With the defaults, reaching 20 keys removes the first 15 in the list from
                    // both the cache and the list, leaving 5 before the new key is added.
                    if (CacheKeys.Count >= MaxCacheData)
                    {
                        int remove = Math.Min(Differ, CacheKeys.Count);
                        for (int i = 0; i < remove; i++)
                        {
                            IXTEZO.ComUtls.RemoveCache(CacheKeys[i]);
                        }
                        CacheKeys.RemoveRange(0, remove);
                    }

                    IXTEZO.ComUtls.AddCache(cacheKey, result, DateTime.Now.AddMinutes(CacheTimes));
                    CacheKeys.Add(cacheKey);
                }
            }
            return result;
        }
    }
}
