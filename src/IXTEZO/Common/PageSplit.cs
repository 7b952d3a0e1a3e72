using System;
using System.Text;

namespace IXTEZO.Common
{
    /// <summary>
    /// The pager under a list: ToString writes a link for every page, with "{0}" of the URL
    /// pattern replaced by the page number, and the current page as plain text.
    /// </summary>
    public class PageSplit
    {
        private int RecordCount;
        private int PageSize;
        private int CurrentPage;
        private string UrlPattern;

        public PageSplit(int recordCount, int pageSize, int currentPage, string urlPattern)
        {
            RecordCount = recordCount;
            PageSize = pageSize;
            CurrentPage = currentPage;
            UrlPattern = urlPattern;
        }

        private int PageCount
        {
            get { return PageSize > 0 ? (RecordCount + PageSize - 1) / PageSize : 0; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("<div class=\"pager\">");
            for (int n = 1; n <= PageCount; n++)
            {
                if (n == CurrentPage)
                    sb.AppendFormat("<span class=\"current\">{0}</span>", n);
                else
                    sb.AppendFormat("<a href=\"{0}\">{1}</a>", string.Format(UrlPattern, n), n);
            }
            return sb.Append("</div>").ToString();
        }
    }
}
