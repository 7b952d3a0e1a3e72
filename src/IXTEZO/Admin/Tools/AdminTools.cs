/*
 * Reads the visitor's address and site settings through NewTools.GetAppWebConfig, and checks an
 * address against a comma-separated list. SiteTypeEnum falls back to Chinese when its setting does
 * not parse.
 */
using System;
using System.Web;
using NVEngine.Tools;

namespace IXTEZO.Admin.Tools
{
    /// <summary>
    /// The kind of site, from the SiteTypeEnum setting.
    /// </summary>
    public enum SiteType
    {
        Chinese,
        English,
        ChineseTrade,
        EnglishTrade,
    }

    public static class AdminTools
    {
        /// <summary>
        /// The visitor's address.
        /// </summary>
        public static string IP
        {
            get { return HttpContext.Current.Request.UserHostAddress; }
        }

        /// <summary>
        /// The administrators' addresses, comma-separated, from the IPS setting.
        /// </summary>
        public static string IPS
        {
            get { return NewTools.GetAppWebConfig("IPS"); }
        }

        public static bool ContainsIP(string ip, string ips)
        {
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(ips))
                return false;
            foreach (string item in ips.Split(','))
            {
                if (item.Trim().Equals(ip))
                    return true;
            }
            return false;
        }

        public static SiteType SiteTypeEnum
        {
            get
            {
                SiteType type;
                // Parsing ignores case, so "english" gives English; a missing value or one that
                // does not parse gives Chinese.
                return Enum.TryParse(NewTools.GetAppWebConfig("SiteTypeEnum"), true, out type) ? type : SiteType.Chinese;
            }
        }
    }
}
