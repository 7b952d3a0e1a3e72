// Stand-in for the NVelocity template engine: configuration properties (Commons.Collections.ExtendedProperties).
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Commons.Collections
{
    public class ExtendedProperties
    {
        private readonly Hashtable map = new Hashtable();
        private readonly ArrayList order = new ArrayList();

        /// <summary>
        /// A comma-separated string is stored whole, unlike Commons Collections, whose addProperty
        /// splits it into several values. Here only GetVector splits it, so GetString returns the
        /// whole string rather than its first item.
        /// </summary>
        public void AddProperty(string key, object value)
        {
            if (key == null) return;
            object old = map[key];
            if (old == null) { Store(key, value); return; }
            ArrayList list = old as ArrayList;
            if (list == null) { list = new ArrayList(); list.Add(old); map[key] = list; }
            list.Add(value);
        }

        public void SetProperty(string key, object value)
        {
            if (key == null) return;
            if (value == null) { map.Remove(key); order.Remove(key); return; }
            Store(key, value);
        }

        private void Store(string key, object value)
        {
            if (!map.ContainsKey(key)) order.Add(key);
            map[key] = value;
        }

        public object this[string key] { get { return key == null ? null : map[key]; } }

        private object First(string key)
        {
            object v = this[key];
            ArrayList list = v as ArrayList;
            return list != null ? (list.Count > 0 ? list[0] : null) : v;
        }

        public string GetString(string key, string def)
        {
            object v = First(key);
            return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\\,", ",");
        }

        public ArrayList GetVector(string key)
        {
            object v = this[key];
            ArrayList result = new ArrayList();
            if (v == null) return result;
            if (v is ArrayList) { result.AddRange((ArrayList)v); return result; }
            string s = v as string;
            if (s == null) { result.Add(v); return result; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || s[i] == ',')
                {
                    string item = sb.ToString().Trim();
                    if (item.Length > 0) result.Add(item);
                    sb.Length = 0;
                }
                else if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == ',') { sb.Append(','); i++; }
                else sb.Append(s[i]);
            }
            return result;
        }

        public int GetInt(string key, int def)
        {
            object v = First(key);
            if (v is int) return (int)v;
            int r;
            return v != null && int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def;
        }

        internal long GetLong(string key, long def)
        {
            object v = First(key);
            long r;
            return v != null && long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def;
        }

        /// <summary>
        /// Accepts only true and false. Commons Collections also reads on and yes as true, and off
        /// and no as false.
        /// </summary>
        public bool GetBoolean(string key, bool def)
        {
            object v = First(key);
            if (v is bool) return (bool)v;
            if (v == null) return def;
            string s = v.ToString().Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        public ExtendedProperties Subset(string prefix)
        {
            ExtendedProperties sub = new ExtendedProperties();
            string p = prefix + ".";
            foreach (string key in order)
            {
                if (key.Length > p.Length && key.StartsWith(p, StringComparison.Ordinal))
                {
                    object v = map[key];
                    sub.Store(key.Substring(p.Length), v is ArrayList ? new ArrayList((ArrayList)v) : v);
                }
            }
            return sub.order.Count == 0 ? null : sub;
        }
    }
}
