using Xunit;

// The tests run the shell's Ethernet service, whose sockets use some fixed local ports: one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
