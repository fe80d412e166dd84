// SessionTelemetry.Counters is process-wide and the REST, FTP and launch code counts into it, so
// test classes run one after another and a telemetry test sees only its own counts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
