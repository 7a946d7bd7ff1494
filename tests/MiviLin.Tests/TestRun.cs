using Xunit;

// The tests share the running sites, the CRM stand-in's data file setting and the process's configuration (which
// Mono's System.Web switches under them): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
