using Xunit;

// ConfigManager's settings and the event log folder (MONO_EVENTLOG_TYPE) are shared by the whole
// process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
