using Xunit;

// The tests share Mono's registry, the program's data folder and the stand-ins' state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
