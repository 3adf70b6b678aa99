using Xunit;

// The plugin keeps static state (its settings, the world's singletons), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
