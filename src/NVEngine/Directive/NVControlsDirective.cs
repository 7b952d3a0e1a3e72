/*
 * Implements the #nvcontrols line directive for NVelocity. Its one argument is evaluated to a key,
 * and the enabled rows of tbnvcontrols whose mark equals that key are read in orderid, then
 * inputtime, order through a cache keyed by NVControlsTools.CacheKeys and the key. Render joins
 * the rows' text, turning template rows into NVelocity source with ReadNVControls. It then either
 * evaluates the joined text against the caller's context with NewTools.Evaluate or writes it as
 * is.
 */
namespace NVEngine.Directive {
    using NVelocity;
    using System;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Data; 
    using NVelocity.Context;
    using NVelocity.Exception;
    using NVelocity.Runtime;
    using NVelocity.Runtime.Directive;
    using NVelocity.Runtime.Parser.Node;
    using NVelocity.App;
    using NVEngine.Tools;

    /// <summary>
    /// 控件的布局信息
    /// </summary>
    public class NVControlsDirective : NVelocity.Runtime.Directive.Directive {
        
        /// <summary>
        /// Passed to NewTools.Evaluate; Render assigns it only when NVTempHelp.IsVelocity is false,
        /// so otherwise it keeps whatever value it already had.
        /// </summary>
        private NVelocity.App.VelocityEngine Engine;

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public NVControlsDirective() {
        }

        /// <summary>
        /// 指令名称
        /// </summary>

        public override string Name {
            get {
                return "nvcontrols";
            }
            set {
            }
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node) {
            if (node.ChildrenCount == 0) {
                throw new System.NotSupportedException("nvcontrols directive error: 请设置好参数");
            }
            // The argument is evaluated in the context, so it may be a literal or a variable; a
            // null value becomes an empty string and is refused below.
            string name = Convert.ToString(node.GetChild(0).Value(context));

            if (string.IsNullOrEmpty(name)) {
                throw new System.NotSupportedException("nvcontrols directive error: 请设置好参数");
            }

            if (!NVTempHelp.IsVelocity) {
                Engine = NVTempHelp.GetVelocityEngine(string.Empty);
            }
            ///获取当前控件显示的布局
            string cacheKey = NVControlsTools.CacheKeys + " tbnvcontrols " + name;
            // The table is cached even when it has no rows, so a key with no rows does not query
            // the database again while the cache entry exists.
            DataTable dt = IXTEZO.ComUtls.GetCache(cacheKey) as DataTable;
            if (dt == null) {
                // Single quotes in the key become a full-width closing quote before the key is
                // placed inside the SQL string literal.
                dt = BlueCrystal.Data.DbSession.Default.FromSql(string.Format("select * from tbnvcontrols where enable=1 and mark=\'{0}\' order by orderid asc,inputtime asc", name.Replace("\'", "”"))).ToDataTable();
                IXTEZO.ComUtls.AddCache(cacheKey, dt);
            }
            System.Text.StringBuilder strb = new System.Text.StringBuilder("<!--引用的空间库，关键词为“" + name + "”-->");
            bool hastemplate = false;
            // With no rows nothing is written, not even the leading HTML comment, and Render still
            // returns true.
            if (dt.Rows.Count > 0) {
                string outputs;
                foreach (DataRow row in dt.Rows) {
                    // Any TemplateType other than "1" is built into template source; type "1"
                    // content is copied as is.
                    if (!row["TemplateType"].ToString().Equals("1")) {
                        strb.Append(this.ReadNVControls(row));
                        hastemplate = true;
                    } else {
                        outputs = row["content"].ToString();
                        if (outputs.Contains("$") || outputs.Contains("#")) {
                            hastemplate = true;
                        }
                        strb.Append(outputs);
                    }
                }

                // The whole buffer, HTML comment included, is evaluated as one template against
                // the caller's context and writer.
                if (hastemplate) {
                    NewTools.Evaluate(Engine, context, writer, strb.ToString());
                } else {
                    writer.Write(strb.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// 获取区域库
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>

        public string ReadNVControls(DataRow row) {
            // The sql column holds name:query pairs split by semicolons; for example "list:select
            // a from t;one:select b from u" gives two #set lines, for $list and $one, and a
            // closing #clear("list,one").
            string sql = row["sql"].ToString();
            string title = row["title"].ToString();
            string content = row["content"].ToString();

            System.Text.StringBuilder stb_sql = new System.Text.StringBuilder();
            System.Text.StringBuilder stb_key = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(content) && sql.Contains(":")) {
                string[] statements = sql.Split(';');
                string[] pair = null;

                foreach (string statement in statements) {
                    if (!string.IsNullOrEmpty(statement)) {
                        pair = statement.Split(':');
                        // A piece is used only when splitting it on colons gives exactly two
                        // non-empty parts, so a query containing a colon is skipped.
                        if (pair != null && pair.Length == 2 && !string.IsNullOrEmpty(pair[0]) && !string.IsNullOrEmpty(pair[1])) {
                            // Double quotes in the query are escaped so the query stays inside the
                            // template's string literal.
                            stb_sql.AppendFormat("#set(${0} = $nvcontrolstools.GetDataTable(\"{1}\",true))\r\n", pair[0], pair[1].Replace("\"", "\\\""));
                            stb_key.Append(pair[0] + ",");
                        }
                    }
                }
            }
            // The #clear line is appended even when no pairs were found, and then it holds an
            // empty name list.
            return stb_sql.ToString() 
                        + content + "\r\n#clear(\"" 
                        + stb_key.ToString().Trim(',') + "\")";
        }

        /// <summary>
        /// NVControlsDirective为行指令
        /// </summary>

        public override DirectiveType Type {
            get {
                return DirectiveType.LINE;
            }
        }
    }
}
