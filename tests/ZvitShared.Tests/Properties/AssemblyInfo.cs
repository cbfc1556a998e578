// The program keeps one service registry and environment per process (DMFEnvironment), which every
// test loads, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
