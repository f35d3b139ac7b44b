using Xunit;

// The library keeps static state (SocketConstant, the log modules), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
