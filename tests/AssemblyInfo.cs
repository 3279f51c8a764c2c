using Xunit;

// The app is built on singletons (AppState, the helpers, the phone's dispatcher): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
