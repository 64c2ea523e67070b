using Xunit;

// The engine's document and working database are process-wide, as in the host: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
