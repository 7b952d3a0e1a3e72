using System.Web;

namespace IXTEZO.Common
{
    /// <summary>
    /// Reads the current request's query string for list pages.
    /// </summary>
    public class NPage
    {
        private HttpContext Context;

        public NPage(HttpContext context)
        {
            Context = context;
        }

        /// <summary>
        /// The query value, or an empty string when it is missing.
        /// </summary>
        public string QS(string key)
        {
            return Context.Request.QueryString[key] ?? string.Empty;
        }
    }
}
