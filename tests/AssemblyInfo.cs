// The forms share one display: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
