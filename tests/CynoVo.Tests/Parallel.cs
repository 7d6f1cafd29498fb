using Xunit;

// ConnectionCenter and AppPaths are process-wide, as they are in the program: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
