/*
 * Tells phones from other browsers by matching the current request's User-Agent, without regard to
 * case, against a list of mobile words; a missing User-Agent counts as not a phone.
 */
using System.Text.RegularExpressions;
using System.Web;

namespace IXTEZO.Mobile
{
    public static class WapCommon
    {
        private static readonly Regex PhoneAgent = new Regex("android|iphone|ipod|ipad|windows phone|blackberry|symbian|opera mini|mobile|ucweb|midp|wap", RegexOptions.IgnoreCase);

        /// <summary>
        /// Whether the current request's User-Agent is a phone's.
        /// </summary>
        public static bool CheckAgent()
        {
            string agent = HttpContext.Current.Request.UserAgent;
            return !string.IsNullOrEmpty(agent) && PhoneAgent.IsMatch(agent);
        }
    }
}
