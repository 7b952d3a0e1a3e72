using System;
using System.Configuration;

namespace IXTEZO.Utls
{
    public static class MQuery
    {
        /// <summary>
        /// "mysql" when the site's "Default" connection names a MySQL provider, otherwise the
        /// provider name in lower case ("" when there is none).
        /// </summary>
        public static string GetProviderName()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["Default"];
            string name = settings == null || settings.ProviderName == null ? string.Empty : settings.ProviderName.ToLower();
            return name.Contains("mysql") ? "mysql" : name;
        }
    }
}
