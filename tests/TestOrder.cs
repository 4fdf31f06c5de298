/*
 * The tests share the loopback ports the programs name (35810, 8086, 8083), so they run one at a
 * time, and the connector started in-process (which keeps its ports until the test run ends) runs
 * after every test that starts its own program or listener on those ports.
 */
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BackEnd.Tests.InProcessConnectorLast", "BackEnd.Tests")]

namespace BackEnd.Tests
{
    /// <summary>Orders the test collections by name, the in-process connector's collection last.</summary>
    public sealed class InProcessConnectorLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections
                .OrderBy(c => c.DisplayName == ConnectorCollection.Name ? 1 : 0)
                .ThenBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
