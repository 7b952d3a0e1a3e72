/*
 * Turns delimited strings stored in the template context into a DataTable, so a template can loop
 * over parallel lists as rows. The first argument is a comma list of context keys. Each key's
 * value is split on "||" into one column. The first column that splits successfully sets the row
 * count, and shorter columns are padded with "". The rows are published under the second
 * argument's name, or "currows" when there is none, and the source keys that produced columns are
 * then removed from the context.
 */
using System;
using System.Collections.Generic;
using NVelocity.Runtime.Directive;
using NVelocity.Runtime.Parser.Node;
using NVelocity.Context;
using System.IO;
using System.Data;
using IXTEZO.Utls;

namespace NVEngine.Directive
{
    public class TabDirective : NVelocity.Runtime.Directive.Directive
    {
        /// <summary>
        /// Name of the context entry holding the current SIDs. When that entry is non-empty, this
        /// key name itself is appended to the key list, so the entry becomes one more column.
        /// </summary>
        private static string CurSIDKey = "cursids";

        /// <summary>
        /// Separator between the values inside one context string. For example, "A||B" yields two
        /// cells in its column.
        /// </summary>
        private static string Splitter = "||";


        public override string Name
        {
            get { return "tab"; }
            set { }
        }

        /// <summary>
        /// Returns false when the first argument node is missing, after logging through
        /// runtimeServices. Render then stops before reading or changing the context.
        /// </summary>
        private bool AssertArgument(INode node)
        {
            bool assert = true;
            if (node.GetChild(0) == null)
            {
                 this.runtimeServices.Error("#parses() error :  null argument");
                 assert = false;
            }
            return assert;
          
        }

        public override bool Render(IInternalContextAdapter context, TextWriter writer, INode node)
        {

            if (!AssertArgument(node))
            {
                return false;
            }

            // The first argument is evaluated against the context, so it may be a literal or a
            // variable. For example, "titles,urls" names two keys.
            string splitstr = node.GetChild(0).Value(context).ToString();
            // Collects only the keys that actually produced a column. Only these are removed from
            // the context at the end.
            List<string> curKeys = new List<string>();

            if (!string.IsNullOrEmpty(splitstr))
            {
                string cursid = context[CurSIDKey] as string;
                if (!string.IsNullOrEmpty(cursid))
                {
                    splitstr = splitstr + "," + CurSIDKey;
                }

                DataTable table = new DataTable("tbHead");

                string[] keys = splitstr.Split(',');

                Dictionary<string, string[]> tbDic = new Dictionary<string, string[]>();

                DataColumn col = null;
                string colName = string.Empty;

                foreach (string key in keys)
                {

                    // TrimEnd strips every trailing 's'. "titles" and "title" both give column
                    // "title", so whichever comes second is skipped by the ContainsKey test.
                    string pluralkey = key.TrimEnd('s');

                    if (string.IsNullOrEmpty(key) || tbDic.ContainsKey(pluralkey))
                        continue;

                    //获取当前页面有没有定义该关键字。
                    string addstr = context[key] as string;

                    // A key with no string value in the context falls back to the separator
                    // itself, so it still goes through the split below.
                    addstr = !string.IsNullOrEmpty(addstr) ? addstr : Splitter ?? "";

                    string[] add_arr = null;

                    if (!string.IsNullOrEmpty(addstr))
                    {
                        add_arr = IXTEZO.Utls.StringUtls.Split(addstr, Splitter);

                        if (add_arr != null)
                        {
                            // 确定第一个类型
                            if (string.IsNullOrEmpty(colName))
                            {
                                // The first key whose split succeeds becomes the driving column.
                                // Its value count decides how many rows are built.
                                colName = pluralkey;
                            }
                            
                            col = new DataColumn();
                            col.ColumnName = pluralkey;
                            col.DataType = typeof(string);
                            col.AllowDBNull = true;
                            col.DefaultValue = "";
                            table.Columns.Add(col);
                            tbDic.Add(pluralkey, add_arr);
                            curKeys.Add(key);
                        }
                    }
                }

                if (tbDic.Count > 0)
                {
                    // The driving column is taken out of tbDic first, so the inner loop fills only
                    // the other columns. For example, title "A||B" with url "x" gives rows (A, x)
                    // and (B, "").
                    string[] firstValues = tbDic[colName];
                    tbDic.Remove(colName);
                    for (int index = 0; index < firstValues.Length; index++)
                    {
                        DataRow row = table.NewRow();
                        row[colName] = firstValues[index];
                        foreach (string key in tbDic.Keys)
                        {
                            row[key] = GetArrByIndex(tbDic[key], index, string.Empty);
                        }
                        table.Rows.Add(row);
                    }

                    if (table.Rows.Count > 0)
                    {
                        // A second argument names the slot, and a leading '$' and surrounding
                        // spaces are stripped. For example, "$rows" stores under "rows", and with
                        // no second argument the slot is "currows".
                        string slot = Convert.ToString((node.ChildrenCount > 1 ? node.GetChild(1).Value(context) : null) ?? "currows");
                        context.Put(slot.Trim().TrimStart('$'), table.Rows);
                    }
                }
            }

            // This runs even when no rows were produced, so every key that yielded a column is
            // consumed by the directive.
            foreach (string key in curKeys)
            {
                context.Remove(key);
            }


            return false;
        }
        /// <summary>
        /// Returns def for any index outside arr instead of throwing. This is what pads columns
        /// shorter than the driving one.
        /// </summary>
        public static object GetArrByIndex(object[] arr, int index, object def)
        {
            if (index < 0 || index > arr.Length - 1)
            {
                return def;
            }
            return arr[index];
        }
        /// <summary>
        /// LINE marks #tab as a single-line directive with no body or #end.
        /// </summary>
        public override DirectiveType Type
        {
            get { return DirectiveType.LINE; }
        }
    }
}
