/*
 * Keeps lists of XmlBest records in one XML file per type under /Config/ and serves them through
 * the ASP.NET cache. Reads go two ways: GetDataTable loads the file through a DataSet into a table
 * with integer ID and OrderID columns, which Select, SelectToFirst and DataRowToModel filter and
 * map. Deserialize loads the same file with XmlSerializer into a List<T>, which GetXmlEntity, Save
 * and Delete use. Save and Delete change that list, rewrite the whole file through SerObject under
 * WriteLock, and then drop both cache entries so each read path reloads the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using System.Xml.Serialization;
using IXTEZO;
using IXTEZO.Utls;
using BlueCrystal.Data;


namespace NVTools
{
    public class XmlUtil
    {
        /// <summary>
        /// Both read paths prefix their cache keys with this, followed by a lower-cased type name:
        /// T for the table and List&lt;T&gt; for the list, so they are separate entries.
        /// </summary>
        private static string CacheKey = "xml_";

        /// <summary>
        /// Sliding expiry for the deserialized lists.
        /// </summary>
        private static TimeSpan CacheDate = TimeSpan.FromDays(10);

        /// <summary>
        /// Save and Delete change a record file one at a time.
        /// </summary>
        private static readonly object WriteLock = new object();
        
        public static DataTable GetDataTable<T>() where T : XmlBest
        {
            string cKey = CacheKey + typeof(T).ToString().ToLower();

            DataTable dt = HttpContext.Current.Cache[cKey] as DataTable;
            if (dt != null)
            {
                return dt;
            }
            try
            {
                DataSet ds = new DataSet();
                // Without a schema, ReadXml makes every column a string, so ID and OrderID are
                // copied into integer columns that then take the old names; this makes the default
                // sort numeric, so 10 comes after 9 rather than before 2.
                ds.ReadXml(GetXmlPath(typeof(T)));
                dt = ds.Tables[0];
                dt.Columns.Add("IID", typeof(int));
                dt.Columns.Add("IOrderID", typeof(int));
                foreach (DataRow r in dt.Rows)
                {
                    // int.Parse throws on a missing or non-numeric ID or OrderID, which ends in
                    // the catch below.
                    r["IID"] = int.Parse(r["ID"].ToString());
                    r["IOrderID"] = int.Parse(r["OrderID"].ToString());
                }
                dt.Columns.Remove("ID");
                dt.Columns.Remove("OrderID");
                dt.Columns["IID"].ColumnName = "ID";
                dt.Columns["IOrderID"].ColumnName = "OrderID";
                dt.DefaultView.Sort = "OrderID asc,ID desc";
                // Cached through ComUtls with an expiry ten minutes ahead.
                ComUtls.AddCache(cKey, dt, DateTime.Now.AddMinutes(10));
                return dt;
            }
            catch (Exception ex)
            {
                // A missing file or bad IDs give an empty table that is not cached, so the next
                // call reads the file again.
                return new DataTable();
            }
        }

        public static string GetXmlPath(Type type)
        {
            string typeName = type.ToString();
            // Example: a type NVTools.Link maps to /Config/Link.xml; a name without a dot is used
            // whole.
            if (typeName.LastIndexOf('.') > 0)
                typeName = typeName.Substring(typeName.LastIndexOf('.') + 1);
            return IOUtls.GetMapPath("/Config/" + typeName + ".xml");
        }


        /// <summary>
        /// 反序列化指定类型xml对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<T> Deserialize<T>() where T : XmlBest
        {
            List<T> nodes = new List<T>();
            string cKey = CacheKey + nodes.GetType().ToString().ToLower();
            nodes = HttpContext.Current.Cache[cKey] as List<T>;

            if (nodes != null)
            {
                // This is the cached list itself, not a copy.
                return nodes;
            }

            XmlSerializer xs
                = new XmlSerializer(typeof(List<T>));
            // Opened outside the try, so a missing file throws to the caller instead of being
            // logged.
            Stream fs = new FileStream(GetXmlPath(typeof(T)), FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                nodes = xs.Deserialize(fs) as List<T>;
                // Kept for ten days after the last access.
                HttpContext.Current.Cache.Insert(cKey, nodes, null, Cache.NoAbsoluteExpiration, CacheDate);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and null is returned.
                NVEngine.Log.Error(ex);
            }
            finally
            {
                fs.Close();
            }
            return nodes;
        }



        /// <summary>
        /// 保存对象到XML文件中,如果没有ID或创建或Update
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static int Save<T>(T obj) where T : XmlBest
        {
            lock (WriteLock)
            {
                try
                {
                    // Called inside the try, so a missing file here makes Save return 0.
                    List<T> nodes = Deserialize<T>();

                    // A file that could not be read is not overwritten.
                    if (nodes == null)
                    {
                        return 0;
                    }

                    T n = default(T);
                    int i = 1;
                    bool isSave = true;
                    // One pass both looks for obj.ID and tracks the highest ID seen, starting from
                    // 1.
                    for (int j = 0; j < nodes.Count; j++)
                    {
                        n = nodes[j];
                        if (n.ID == obj.ID)
                        {
                            nodes[j] = obj;
                            isSave = false;
                            break;

                        }
                        else if (n.ID > i)
                        {
                            i = n.ID;
                        }
                    }
                    if (isSave)
                    {
                        // A new record gets the highest ID plus 2: IDs 3, 7 and 5 give 9, and an
                        // empty list gives 3.
                        obj.ID = i + 2;
                        nodes.Add(obj);
                    }

                    SerObject(GetXmlPath(typeof(T)), nodes);
                    // Both cache entries are dropped, so the table and the list are read back from
                    // the new file.
                    HttpContext.Current.Cache.Remove(CacheKey + typeof(T).ToString().ToLower());
                    HttpContext.Current.Cache.Remove(CacheKey + nodes.GetType().ToString().ToLower());
                    return obj.ID;
                }
                catch (Exception ex)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// 获取指定类型xml对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T GetXmlEntity<T>(int id) where T : XmlBest
        {
            List<T> nodes = Deserialize<T>();
            if (nodes == null || nodes.Count == 0)
                return default(T);
            // Find gives null when no record has the ID.
            return nodes.Find(p => p.ID == id);
        }


        /// <summary>
        /// 执行Select 返回DataView
        /// </summary>
        /// <param name="where"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public static DataView Select<T>(string where, string order) where T : XmlBest
        {
            DataTable dt = GetDataTable<T>();
            // An empty or unreadable table gives null, not an empty view.
            if (dt == null || dt.Rows.Count == 0)
                return null;
            // Each call gets its own view, in the default order, over the cached table.
            DataView dv = new DataView(dt) { Sort = dt.DefaultView.Sort };
            if (!string.IsNullOrEmpty(where))
            {
                // where and order use DataView filter and sort syntax, such as "ID > 3" and
                // "OrderID desc"; a given order replaces the default one.
                dv.RowFilter = where;
            }
            if (!string.IsNullOrEmpty(order))
            {
                dv.Sort = order;
            }
            return dv;
        }
        /// <summary>
        /// 执行Select 返回第一个对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="where"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public static T SelectToFirst<T>(string where, string order) where T : XmlBest, new()
        {
            DataView dv = Select<T>(where, order);
            if (dv == null || dv.Count == 0)
                return default(T);
            return DataRowToModel<T>(dv[0].Row);
        }
        /// <summary>
        /// Copies columns to properties with the same name. Bool, DateTime and int values are
        /// parsed from text, falling back to false, now and -1. Other property types must match the
        /// column value; an empty column gives null.
        /// </summary>
        public static T DataRowToModel<T>(DataRow dr) where T : XmlBest, new()
        {
            T model = new T();
            if (dr == null) { return default(T); }
            foreach (PropertyInfo p in model.GetType().GetProperties())
            {
                if (dr.Table.Columns.Contains(p.Name))
                {
                    object v = dr[p.Name];
                    if (p.PropertyType.Equals(typeof(Boolean)))
                        p.SetValue(model, v.ToString().ParseBool(false), null);
                    else if (p.PropertyType.Equals(typeof(DateTime)))
                        p.SetValue(model, v.ToString().ParseDateTime(DateTime.Now), null);
                    else if (p.PropertyType.Equals(typeof(Int32)))
                        p.SetValue(model, v.ToString().ParseInt(-1), null);
                    else
                        p.SetValue(model, v == DBNull.Value ? null : v, null);
                }
            }
            return model;
        }
        /// <summary>
        /// 删除指定类型xml对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static bool Delete<T>(int id) where T : XmlBest
        {
            lock (WriteLock)
            {
                try
                {
                    // A missing or unreadable file ends in the catch, which returns false.
                    List<T> nodes = Deserialize<T>();
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        T n = nodes[i];
                        if (n.ID == id)
                        {
                            // Only the first record with the ID is removed; when none matches, the
                            // file is still rewritten and true is returned.
                            nodes.RemoveAt(i);
                            break;
                        }
                    }
                    SerObject(GetXmlPath(typeof(T)), nodes);
                    HttpContext.Current.Cache.Remove(CacheKey + typeof(T).ToString().ToLower());
                    HttpContext.Current.Cache.Remove(CacheKey + nodes.GetType().ToString().ToLower());
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        public static void SerObject(string fileName, object xmlobj)
        {
            // FileMode.Create truncates an existing file, and the serializer is built from the
            // runtime type, which is List<T> for Save and Delete, matching the one Deserialize
            // uses.
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                Type type = xmlobj.GetType();
                XmlSerializer ser = new XmlSerializer(type);
                ser.Serialize(fs, xmlobj);
            }
        }

    }
}
