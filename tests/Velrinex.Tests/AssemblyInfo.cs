using Xunit;

// The settings store, the licence state and the stand-in applications are process-wide, and
// Windows Forms wants one UI thread at a time, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
