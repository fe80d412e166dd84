namespace C64UManager.Core.Rest;

/// <summary>
/// A failure talking to the C64U REST API. <paramref name="StatusCode"/> is the HTTP response
/// status when one was received, or <c>0</c> for transport failures (timeouts, unreachable
/// host) where no response exists.
/// </summary>
public sealed class C64UApiException : Exception
{
    /// <summary>HTTP response status code, or <c>0</c> for transport failures.</summary>
    public int StatusCode { get; }

    /// <summary>Raw response body text for diagnostics; may be empty.</summary>
    public string ResponseBody { get; }

    /// <summary><c>true</c> when no HTTP response was received at all.</summary>
    public bool IsTransport => StatusCode == 0;

    /// <summary>
    /// Use status 0 only when no HTTP response arrived, since IsTransport is derived from it. Pass
    /// an empty body rather than null for diagnostics.
    /// </summary>
    public C64UApiException(int status, string body, string message) : base(message)
    {
        StatusCode = status;
        ResponseBody = body;
    }

    /// <summary>
    /// Keeps the underlying HTTP or timeout exception as the inner exception so the cause survives
    /// when it is rethrown as an API error.
    /// </summary>
    public C64UApiException(int status, string body, string message, Exception innerException) : base(message, innerException)
    {
        StatusCode = status;
        ResponseBody = body;
    }
}
