using Xunit;

// Several test classes point the tool's data folders elsewhere through process-wide environment variables
// (XDG_DATA_HOME under Mono) and open windows: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
