/*
 * Implements a template directive, named paging, that reads a page of rows from a database table
 * or view and exposes them to the template together with a pager object. Render gathers settings
 * from the template context, from the directive's optional map argument and from configuration,
 * then builds a paging URL pattern and the SQL field list, filter and order. It then runs the
 * paged query through NewTools.GetDataTable. The fields Context, WebContext and Page are set at
 * the start of each Render, and GetString depends on Context having been set first.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using IXTEZO;
using IXTEZO.OConfig;
using IXTEZO.Common;
using NVEngine.Tools;

using NVelocity.Context;
using NVelocity.Runtime.Directive;
using NVelocity.Runtime.Parser.Node;
namespace NVEngine.Directive
{
    public class PagingDirective : NVelocity.Runtime.Directive.Directive
    {
        /// <summary>
        /// Finds the page number in a query string such as "page=3", so it can be swapped for a {0}
        /// placeholder.
        /// </summary>
        private static Regex AspxPageRegex = new Regex(@"page=(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Finds a trailing "-N" page suffix just before the rewrite extension, as in "list-3"
        /// followed by the extension.
        /// </summary>
        private static Regex HtmlPageRegex = new Regex(@"-\d+" + Common.ReWriteUrlExt, RegexOptions.IgnoreCase);
        /// <summary>
        /// These three fields are reassigned on every Render call and are shared with GetString.
        /// </summary>
        private NPage Page;
        private IInternalContextAdapter Context;
        private HttpContext WebContext;
        /// <summary>
        /// Default fields, filter and order for ordinary content tables, used when neither the
        /// template nor the configuration supplies them.
        /// </summary>
        private static readonly string SqlFields = "ID,Title,SID,ColumnID,ColumnName,PageURL,URL,PhotoPath,PhotoName,ShortDesc,InputTime,ShowTime";
        private static readonly string SqlWhere = "Enable=1 and ShowTime < GETDATE()";
        private static readonly string SqlOrder = "[OrderID] ASC, [InputTime] DESC";
        private static readonly string ColumnTypeSqlOrder = "[OrderID] ASC, [ShowTime] DESC";

        /// <summary>
        /// Fields for touch-screen pages, used instead of SqlFields when isMobile is true.
        /// </summary>
        private static readonly string MobileFields = "ID,Title,URL,PhotoPath,MPageURL,ShortDesc,sid,PhotoName,MobilePath,width,height";
        /// <summary>
        /// Defaults for tables whose name ends in "column", applied as a group in Render.
        /// </summary>
        private static readonly string ColumnFields = "*";
        private static readonly string ColumnOrderBy = "OrderID Asc,ID Asc";

        private static readonly string ColumnSqlWhere = "Enable=1";

        /// <summary>
        /// The tag name that templates use to call this directive; it cannot be set.
        /// </summary>
        public override string Name
        {
            get { return "paging"; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns false only when there is no current HTTP request; every other path returns true,
        /// including when no rows are found.
        /// </summary>
        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {
            #region 触屏判断
            bool? isMobile = context.Get("isMobile") as bool?;
            // After this line isMobile always has a value, with false when the context held none.
            isMobile = isMobile.HasValue ? isMobile : false;
            string curTempPath = context.Get("curtemppath") as string;
            curTempPath = string.IsNullOrEmpty(curTempPath) ? "" : curTempPath;
            bool? autorewrite = context.Get("autorewrite") as bool?;

            // When the template path contains a slash, the path decides the mode: only a path
            // containing "/mobile/" counts as mobile.
            if (isMobile.HasValue && curTempPath.IndexOf("/") > -1)
            {
                isMobile = curTempPath.Contains("/mobile/");
            }

            #endregion
            // Must be set before the GetString calls below, because they read from it.
            Context = context;
            if (node.ChildrenCount == 0)
            {
                throw new NotSupportedException("paging directive error: 请设置好参数");
            }
            string keyName = node.GetChild(0).Literal;
            // The optional second argument is a map of overrides; any other value type gives null,
            // and the overrides are skipped.
            HybridDictionary param = node.ChildrenCount > 1 ? (node.GetChild(1).Value(context) as HybridDictionary) : null;

            //初始化默认参数
            if ((WebContext = HttpContext.Current) == null) return false;
            Page = new NPage(WebContext);

            //初始化默认情况
            int currentPage = ComUtls.ParseInt(Page.QS("page"), 1);
            int RecordCount = 0;
            string urlPattern = GetString("urlPatten", string.Empty);
            string columnType = GetString("columntype", string.Empty);
            // -1 marks "no page size given" and is replaced by a default further down.
            int defaultPageSize = (context.Get("pagesize") as int?) ?? -1;
            // The default table name is "vw_" plus the context's columntype, and is empty when
            // that value is null or empty.
            string tbName = GetString("columntype", "vw_", string.Empty);
            string sqlWhere = string.Empty;
            string sqlFields = string.Empty;
            string sqlOrder = string.Empty;
            string sid = string.Empty;
            string otherfields = string.Empty;
            string otherwhere = string.Empty;
            string pkID = string.Empty;
            bool useOtherColumns = true;

            //优先使用模板内设置的属性
            if (param != null)
            {
                tbName = NewTools.GetHybridDictionaryValue(param, "tbname", tbName);
                urlPattern = NewTools.GetHybridDictionaryValue(param, "urlrewritepattern", urlPattern);
                defaultPageSize = NewTools.GetHybridDictionaryValue(param, "pagesize", defaultPageSize);
                sqlWhere = NewTools.GetHybridDictionaryValue(param, "sqlwhere", sqlWhere);
                // "where" and "orderby" are accepted as alternative keys when "sqlwhere" or
                // "order" is empty.
                if (string.IsNullOrEmpty(sqlWhere))
                    sqlWhere = NewTools.GetHybridDictionaryValue(param, "where", sqlWhere);
                sqlOrder = NewTools.GetHybridDictionaryValue(param, "order", sqlOrder);
                if (string.IsNullOrEmpty(sqlOrder))
                    sqlOrder = NewTools.GetHybridDictionaryValue(param, "orderby", sqlOrder);
                sqlFields = NewTools.GetHybridDictionaryValue(param, "fields", sqlFields);
                useOtherColumns = NewTools.GetHybridDictionaryValue(param, "othercolumns", useOtherColumns);
                sid = NewTools.GetHybridDictionaryValue(param, "sid", String.Empty);
                otherfields = NewTools.GetHybridDictionaryValue(param, "otherfields", String.Empty);
                otherwhere = NewTools.GetHybridDictionaryValue(param, "otherwhere", String.Empty);
                pkID = NewTools.GetHybridDictionaryValue(param, "pkid", String.Empty);

                //是否覆盖原沙的url重写规则
                if (!autorewrite.HasValue)
                    autorewrite = NewTools.GetHybridDictionaryValue(param, "autorewrite", true);
            }
            // With no table there is nothing to query, so the directive writes nothing.
            if (string.IsNullOrEmpty(tbName))
            {
                return true;
            }

            if (string.IsNullOrEmpty(urlPattern))
            {
                if (string.IsNullOrEmpty(columnType) || autorewrite == true)
                {
                    // rawurl is the lowercased path without the query string, used only for the
                    // extension test; url keeps its case for the regex replacements.
                    var url = WebContext.Request.RawUrl;
                    var rawurl = url.ToLower();
                    var index = url.IndexOf('?');
                    if (index > 0)
                        rawurl = rawurl.Substring(0, index);
                    if (rawurl.EndsWith(".aspx"))//列表aspx的分页
                    {
                        var m = AspxPageRegex.Match(url);
                        if (m.Success)
                        {
                            // For example, "/list.aspx?id=5&page=4" becomes
                            // "/list.aspx?id=5&page={0}".
                            urlPattern = AspxPageRegex.Replace(url, "page={0}");
                        }
                        else
                        {
                            // For example, "/list.aspx?id=5" becomes "/list.aspx?id=5&page={0}",
                            // and "/list.aspx" becomes "/list.aspx?page={0}".
                            urlPattern = url + (url.LastIndexOf("?") > 0 ? "&" : "?") + "page={0}";
                        }
                    }
                    else if (rawurl.EndsWith(Common.ReWriteUrlExt))//核心模块的分页
                    {
                        var m = HtmlPageRegex.Match(url);
                        if (m.Success)
                            urlPattern = HtmlPageRegex.Replace(url, "-{0}" + Common.ReWriteUrlExt);
                        else
                            urlPattern = url.Replace(Common.ReWriteUrlExt, "-{0}" + Common.ReWriteUrlExt);
                    }
                }
                else//栏目列表分页
                {
                    // For columnType "news" this gives "/news/{0}" followed by the rewrite
                    // extension; the doubled braces keep {0} for PageSplit to fill.
                    urlPattern = string.Format("/{1}/{{0}}{0}", Common.ReWriteUrlExt, columnType);
                }
                //处理这种 /index.aspx/inde-2.html 情况
                var idx = "/index.aspx";
                // Strips "/index.aspx" so a rewritten link such as "/index.aspx/index-2" followed
                // by the extension becomes "/index-2" followed by the extension.
                if (urlPattern.IndexOf(idx) > -1)
                {
                    urlPattern = urlPattern.Replace(idx, "");
                }
            }
            //处理表名处理
            var lowerTbName = tbName.ToLower();
            var lowerColumnType = columnType.ToLower();

            var newPageSize = false;
            // With no page size given, mobile pages default to 10 rows and desktop pages to 20;
            // newPageSize allows the per-type setting below to override this.
            if (defaultPageSize == -1)
            {
                defaultPageSize = isMobile.HasValue && isMobile.Value ? 10 : 20;
                newPageSize = true;
            }
            // This applies when the table name contains the column type, as with "vw_news" for
            // "news", and is not a column table.
            if (!string.IsNullOrEmpty(columnType) && lowerTbName.IndexOf(lowerColumnType) > -1 && !lowerTbName.EndsWith("column"))
            {
                if (isMobile.HasValue && isMobile.Value)
                {//触屏版额 需要append白名单
                    otherfields += ",URL,SID,PhotoName,Width,Height";
                }
                if (newPageSize)
                {
                    // Reads the "<type>PageSizeDefault" setting from the mobile or the desktop
                    // configuration, and keeps 10 or 20 when that setting is missing or not a
                    // number.
                    defaultPageSize = isMobile.HasValue && isMobile.Value ? ComUtls.ParseInt(NewTools.GetNotNullOrEmpty(NewTools.GetMobileGlobal(columnType + "PageSizeDefault"), ""), defaultPageSize) : ComUtls.ParseInt(NewTools.GetGlobal(columnType + "PageSizeDefault"), defaultPageSize);
                }
            }
            //优先使用用户自定义的配置
            if (lowerTbName.EndsWith("column"))
            {
                // Column tables fall back to all fields, "Enable=1" and ID-based ordering.
                sqlWhere = NewTools.GetNotNullOrEmpty(sqlWhere, ColumnSqlWhere);
                sqlFields = NewTools.GetNotNullOrEmpty(sqlFields, ColumnFields);
                sqlOrder = NewTools.GetNotNullOrEmpty(sqlOrder, ColumnOrderBy);
            }
            else
            {
                // With a column type, fields come from per-type settings; an empty setting gives
                // the default fields.
                if (!string.IsNullOrEmpty(columnType))
                {
                    if (string.IsNullOrEmpty(sqlFields))
                    {
                        if (isMobile.HasValue && isMobile.Value)
                        {
                            sqlFields = NewTools.GetNotNullOrEmpty(NewTools.GetMobileGlobal(columnType + "ShowedFields"), MobileFields);
                        }
                        else
                        {
                            sqlFields = NewTools.GetNotNullOrEmpty(NewTools.GetAppWebConfig(columnType + "ShowedFields"), SqlFields);
                        }
                    }
                    sqlOrder = NewTools.GetNotNullOrEmpty(sqlOrder, SqlOrder);
                }
                else
                {
                    sqlFields = NewTools.GetNotNullOrEmpty(sqlFields, isMobile.HasValue && isMobile.Value ? MobileFields : SqlFields);
                    sqlOrder = NewTools.GetNotNullOrEmpty(sqlOrder, SqlOrder);
                }
                sqlWhere = NewTools.GetNotNullOrEmpty(sqlWhere, SqlWhere);
            }

            // Appends otherfields to an explicit field list, skipping duplicates without regard to
            // case; "*" already covers every field.
            if (!sqlFields.Equals("*") && !string.IsNullOrEmpty(otherfields))
            {

                var otherfield = otherfields.ToLower().Trim(new char[] { ',' });
                var fs = otherfield.Split(new char[] { ',' });
                var sql = new StringBuilder(sqlFields).Append(",");
                var format = ",{0},";
                // sqlFields is reused here as a comma-wrapped, lowercased lookup string. For
                // example, "ID,Title" with otherfields ",URL,title" becomes ",id,title,"; "url" is
                // missing and appended, "title" is found and skipped, which gives "ID,Title,url".
                sqlFields = string.Format(format, sqlFields.ToLower());
                foreach (var f in fs)
                {
                    if (sqlFields.IndexOf(string.Format(format, f)) == -1)
                    {
                        sql.Append(f).Append(",");
                    }
                }
                sqlFields = sql.ToString().TrimEnd(new char[] { ',' });
            }
            if (!String.IsNullOrEmpty(otherwhere))
            {
                sqlWhere += " and " + otherwhere;
            }

            //单表SID敏感查询
            var lowerSqlWhere = sqlWhere.ToLower();
            #region 特殊查询
            // The sid filter is added only when the where clause does not already contain " sid
            // like".
            if (!string.IsNullOrEmpty(sid) && (lowerSqlWhere.IndexOf(" sid like") == -1))
            {
                string columnName = "";
                if (useOtherColumns)
                {
                    #region 查找附加字段，但是目前产品类数据表中没有附加字段，表数据量太大了
                    if (lowerTbName.EndsWith("product") || lowerTbName.EndsWith("project"))
                    {
                        columnName = "OtherColumns";
                    }
                    else
                    {
                        // The extra column name comes from configuration keyed by the table name
                        // without "tb" and "vw_", so "vw_news" reads "news_othercolumns".
                        columnName = NewTools.GetAppWebConfig(lowerTbName.Replace("tb", "").Replace("vw_", "") + "_othercolumns");
                    }
                    #endregion
                }
                // Doubles single quotes so the sid stays inside its SQL string literal.
                var safeSid = sid.Replace("'", "''");
                if (!String.IsNullOrEmpty(columnName))
                {
                    // Matches rows whose sid starts with the given value, or whose extra column
                    // contains the column ID wrapped in "$" markers.
                    sqlWhere += " and (sid like'" + safeSid + "%' or " + columnName + " like'%$" + NewTools.GetColumnIdBySID(sid) + "$%')";
                }
                else
                {
                    sqlWhere += " and sid like'" + safeSid + "%'";
                }
            }
            #endregion
            #region 设置NV模板引擎的上下文
            // The first argument names the output variable, with an optional leading "$".
            var key = keyName.StartsWith("$") ? keyName.Substring(1) : keyName;
            // Clears values left by an earlier call, so a query with no rows leaves both variables
            // unset.
            context.Remove(key);
            context.Remove("pageSplit");
            #endregion
            #region 判断是否有语法错误
            // The query runs only when ProcessSqlStr returns true for the FROM and WHERE text;
            // otherwise, in development, the filter is logged as filtered out.
            if (NVControlsTools.ProcessSqlStr(("from " + tbName + " " + sqlWhere).ToLower()))
            #endregion
            {
                // Removes a leading or trailing "and", for example when only an appended " and
                // ..." condition exists; "####" is swapped back to "and" in the middle.
                sqlWhere = sqlWhere.Replace("and", "####").Trim().Trim(new char[] { '#' }).Replace("####", "and");
                sqlWhere = NVControlsTools.AndRegex.Replace(sqlWhere, "$1");
                // RecordCount is filled by reference with the total number of matching rows, which
                // the pager needs.
                var dt = NewTools.GetDataTable(defaultPageSize, currentPage, tbName, pkID, sqlFields, sqlWhere, sqlOrder, ref RecordCount);
                if (dt.Rows.Count > 0)
                {
                    #region 构建分页
                    // A pager is created only when the rows fill more than one page.
                    if (RecordCount > defaultPageSize)
                        context.Put("pageSplit", new PageSplit(RecordCount, defaultPageSize, currentPage, urlPattern));
                    #endregion
                    context.Put(key, dt.Rows);
                }
                else if (NVTempHelp.IsDevelopment())
                {
                    Log.Info(string.Format("没查询到数据的分页：tbName:{0},sqlFields:{1},sqlWhere:{2},sqlOrder:{3}", tbName, sqlFields, sqlWhere, sqlOrder));
                }
            }
            #region 语法错误
            else if (NVTempHelp.IsDevelopment())
            {
                Log.Info(string.Format("过滤掉的分页：tbName:{0},sqlWhere:{1}", tbName, sqlWhere));
            }
            #endregion
            return true;
        }

        /// 读取字符串配置项 增加默认值
        public string GetString(string key, string def)
        {
            return GetString(key, string.Empty, def);
        }

        /// <summary>
        /// A null context value gives def; a non-empty value gets the prefix; an empty string is
        /// returned as empty, not as def.
        /// </summary>
        public string GetString(string key, string append, string def)
        {
            // Relies on Context being assigned earlier in Render.
            object val = Context[key];
            if (val == null) return def;

            string sVal = val.ToString();
            return (!string.IsNullOrEmpty(sVal)) ? append + sVal : sVal;
        }

        /// <summary>
        /// Marks this as a line directive, one that takes no body.
        /// </summary>
        public override DirectiveType Type
        {
            get { return DirectiveType.LINE; }
        }
    }
}
