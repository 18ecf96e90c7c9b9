// The guidance service records on its own timer, so tests run one at a time to let each tick come
// on time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
