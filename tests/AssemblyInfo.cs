using Xunit;

// The app keeps global state (SimpleIoc.Default, ServiceLocator, App), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
