using NVEngine.Tools;

namespace IXTEZO.OConfig
{
    /// <summary>
    /// Site-wide settings read from Appsetting.config.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Extension of rewritten addresses, ".html" unless the ReWriteUrlExt setting names one.
        /// </summary>
        public static readonly string ReWriteUrlExt = NewTools.GetNotNullOrEmpty(NewTools.GetAppWebConfig("ReWriteUrlExt", false), ".html");

        public static string SiteDomain
        {
            get { return NewTools.GetAppWebConfig("SiteDomain"); }
        }
    }
}
