using Xunit;

// Each test runs an Ethernet service, whose sockets use some fixed local ports (e.g. the background
// outing port): the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
