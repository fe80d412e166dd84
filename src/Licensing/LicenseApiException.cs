/*
 * Exception that keeps a status code, optional error code and raw body beside its message.
 */
namespace C64UManager.Core.Licensing;

public sealed class LicenseApiException(
    int statusCode,
    string? errorCode,
    string? body,
    string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
    public string? Body { get; } = body;
}
