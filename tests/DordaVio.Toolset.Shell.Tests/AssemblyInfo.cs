using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The tests run the shell's Ethernet service, whose sockets use some fixed local ports: one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The setup editor's tests come first: after the data tests, the editor did not open in the same process (the one
// metadata context of the process is not yet made independent of the tests before it).
[assembly: TestCollectionOrderer("DordaVio.Toolset.Shell.Tests.SetupTestsFirst", "DordaVio.Toolset.Shell.Tests")]

namespace DordaVio.Toolset.Shell.Tests
{
    public sealed class SetupTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(SetupTests)) ? 0 : 1);
        }
    }
}
