using Xunit;

namespace NVEngine.Tests
{
    [Collection("main site")]
    public class PageTests
    {
        private readonly Site site;

        public PageTests(MainSite main)
        {
            site = main.Site;
        }

        [Fact]
        public void Job01_IndexRendersWithHeaderFooterAndSettings()
        {
            Answer answer = site.Get("/index.html");
            Assert.Equal(200, answer.Status);
            Assert.Contains("<title>Home - Sample site</title>", answer.Body);
            Assert.Contains("<div class=\"header\">", answer.Body);
            Assert.Contains("<p>Section: News. Domain: www.example.com. Year: 2026.</p>", answer.Body);
            Assert.Contains("at /page.aspx</p>", answer.Body);
            Assert.Contains("<div class=\"footer\">&copy; 2026 Sample site</div>", answer.Body);
            Assert.EndsWith("</html>", answer.Body.Trim());
        }
    }
}
