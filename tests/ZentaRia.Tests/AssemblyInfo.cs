using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The tests share servers and settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ZentaRia.Tests.WebEncoderLast", "ZentaRia.Tests")]

namespace ZentaRia.Tests
{
    /// <summary>
    /// Runs the collection named "Web encoder" last. Under Mono the first use of System.Web's HttpUtility
    /// (RssParser) hooks the web configuration system, which from then on no longer reads the test
    /// assembly's App.config that the xunit runner set for its AppDomain (a program's own config still is).
    /// </summary>
    public class WebEncoderLast : ITestCollectionOrderer
    {
        public const string Name = "Web encoder";

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName == Name);
        }
    }
}
