using Xunit;

// The tests run one after another: each runs an Ethernet service on the dispatcher of its own thread, and they share the
// process's metadata context (one per process, see StandInMetadata) and the service's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
