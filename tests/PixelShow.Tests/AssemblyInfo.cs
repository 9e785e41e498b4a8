// The program keeps its settings and language in static state, and the tests share them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
