using Xunit;

// The tests share one phone store and the library's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
