using Xunit;

// The tests share settings.json and watcher.db beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
