/*
 * Immutable record carrying one exception's details plus client and device context for a crash
 * report.
 */
namespace C64UManager.Core.Licensing;

public sealed record CrashReportPayload(
    string ReportId,
    DateTime OccurredAtUtc,
    string ExceptionType,
    string Message,
    string? StackTrace,
    string? Source,
    string ClientVersion,
    string? Os,
    string? Platform,
    string? DeviceId,
    string? Detail
);
