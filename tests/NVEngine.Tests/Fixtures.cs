using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NVEngine.Tests
{
    /// <summary>
    /// The sample site as shipped, plus the test templates and pages the request tests use.
    /// </summary>
    public class MainSite : IDisposable
    {
        public readonly Site Site = new Site();

        public void Dispose()
        {
            Site.Dispose();
        }
    }

    [CollectionDefinition("main site")]
    public class MainSiteCollection : ICollectionFixture<MainSite>
    {
    }
}
