// SessionTelemetry.Counters is process-wide and the REST, FTP and launch code counts into it, and
// discovery's probe timeouts are short, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
