using Xunit;

// Mono's WinForms backend is not thread-safe, so test collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
