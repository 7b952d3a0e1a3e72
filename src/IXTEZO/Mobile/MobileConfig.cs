using NVEngine.Tools;

namespace IXTEZO.Mobile
{
    /// <summary>
    /// Phone-site settings from /Mobile/Config/Mobile.config.
    /// </summary>
    public static class MobileConfig
    {
        public static string MEnableMobile
        {
            get { return GetConfig("MEnableMobile"); }
        }

        /// <summary>
        /// The phone site's address, e.g. "http://m.example.com".
        /// </summary>
        public static string MSiteDomain
        {
            get { return GetConfig("MSiteDomain"); }
        }

        public static string GetConfig(string key)
        {
            return NewTools.GetMobileGlobal(key);
        }
    }
}
