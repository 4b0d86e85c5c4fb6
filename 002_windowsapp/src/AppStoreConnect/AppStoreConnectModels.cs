namespace Velroria.AppStoreConnect;

/// <summary>One entry in a JSON:API <c>errors</c> array.</summary>
public sealed record AppStoreConnectApiError(string? Code, string? Title, string? Detail, string? Status);

/// <summary>
/// Thrown when App Store Connect returns a non-success HTTP status or a response body that can't
/// be deserialized. Carries the status code and the error objects parsed from the response body.
/// </summary>
public sealed class AppStoreConnectApiException : AppStoreConnectException
{
    /// <summary>
    /// No inner exception is taken, so the status code and parsed errors are the only detail
    /// carried besides the message.
    /// </summary>
    public AppStoreConnectApiException(
        int statusCode, IReadOnlyList<AppStoreConnectApiError> errors, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Errors = errors;
    }

    public int StatusCode { get; }

    public IReadOnlyList<AppStoreConnectApiError> Errors { get; }
}
