using Xunit;

// The TCF tests share the program's one event queue and transport list, and the registry tests
// Mono's registry files: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
