using Xunit;

// Statistic, ManagerCore and MainServerSettings are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
