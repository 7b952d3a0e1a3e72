/*
 * Turns values of any type into numbers, booleans and dates, wraps the ASP.NET application cache,
 * reads settings, finds a Type by name among the loaded assemblies and splits text into lines. The
 * Parse methods call ToString on the value and trim it before parsing, so any object whose text
 * parses is accepted, and null or text that does not parse gives the caller's default. The methods
 * keep no state of their own; the only shared state is HttpRuntime.Cache, which is
 * application-wide.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace IXTEZO
{
    /// <summary>
    /// Parsing, cache and setting helpers shared by the site; the Parse methods are extension
    /// methods on object and give the default when the value does not parse.
    /// </summary>
    public static class ComUtls
    {
        public static int ParseInt(this object value, int def)
        {
            int result;
            // int.TryParse here and bool/DateTime below use the current culture, while the float,
            // double and decimal parsers use the invariant culture.
            return value != null && int.TryParse(value.ToString().Trim(), out result) ? result : def;
        }
        public static bool ParseBool(this object value, bool def)
        {
            bool result;
            return value != null && bool.TryParse(value.ToString().Trim(), out result) ? result : def;
        }
        public static float ParseFloat(this object value, float def)
        {
            float result;
            // NumberStyles.Float allows a sign, a '.' decimal point and an exponent but no
            // thousands separator, so "1,5" gives def, not 1.5 or 15.
            return value != null && float.TryParse(value.ToString().Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : def;
        }
        public static double ParseDouble(this object value, double def)
        {
            double result;
            return value != null && double.TryParse(value.ToString().Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : def;
        }
        public static decimal ParseDecimal(this object value, decimal def)
        {
            decimal result;
            // NumberStyles.Number allows thousands separators but no exponent: "1,234.5" gives
            // 1234.5, and "1e3" gives def.
            return value != null && decimal.TryParse(value.ToString().Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : def;
        }
        public static DateTime ParseDateTime(this object value, DateTime def)
        {
            DateTime result;
            // The format is read in the current culture, so the same text can give another date,
            // or def, on a server with other regional settings.
            return value != null && DateTime.TryParse(value.ToString().Trim(), out result) ? result : def;
        }
        public static DateTime ParseDateTime(this object value)
        {
            // DateTime.MinValue serves as the "no date" value for callers that give no default.
            return ParseDateTime(value, DateTime.MinValue);
        }

        public static object GetCache(string key)
        {
            return HttpRuntime.Cache[key];
        }
        public static void AddCache(string key, object value)
        {
            // Insert replaces any entry already under the key; with no expiration the entry stays
            // until removed or evicted by the cache.
            HttpRuntime.Cache.Insert(key, value);
        }
        public static void AddCache(string key, object value, DateTime absoluteExpiration)
        {
            // The entry is dropped at the given time however often it is read.
            HttpRuntime.Cache.Insert(key, value, null, absoluteExpiration, Cache.NoSlidingExpiration);
        }
        public static void RemoveCache(string key)
        {
            HttpRuntime.Cache.Remove(key);
        }

        public static string GetAppWebConfig(string key)
        {
            return NVEngine.Tools.NewTools.GetAppWebConfig(key);
        }

        /// <summary>
        /// "Full.Name" is searched in every loaded assembly; "Full.Name,Assembly" only in that
        /// assembly, which is loaded when needed. Returns null when the type is not found.
        /// </summary>
        public static Type FindTypeInCurrentDomain(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return null;
            // ignoreCase is true and throwOnError false, so a miss gives null rather than an
            // exception and the assembly scan below is tried.
            Type type = Type.GetType(typeName, false, true);
            if (type != null)
                return type;
            string[] parts = typeName.Split(',');
            string name = parts[0].Trim();
            string assembly = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Compares the simple assembly name without regard to case; without an assembly
                // part every loaded assembly is searched, in the order GetAssemblies returns them.
                if (assembly.Length > 0 && !a.GetName().Name.Equals(assembly, StringComparison.OrdinalIgnoreCase))
                    continue;
                type = a.GetType(name, false, true);
                if (type != null)
                    return type;
            }
            return null;
        }

        public static string[] SplitByEnter(string text)
        {
            // "a\r\nb\nc" gives ["a", "b", "c"]; a lone "\r" is not a break, and a trailing
            // newline leaves an empty last item.
            return text == null ? null : text.Replace("\r\n", "\n").Split('\n');
        }
    }
}
