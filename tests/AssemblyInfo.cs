using Xunit;

// The library keeps process-wide state (command line, log writer, bits, registry): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
