// The CLI writes to the process console, so tests that capture it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
