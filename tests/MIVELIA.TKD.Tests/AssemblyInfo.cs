using Xunit;

// The host stand-in has one drawing and one command line per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
