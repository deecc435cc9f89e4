/*
 * An API error with HTTP status, error code and optional request id.
 */
namespace RalvaNo.Models;

public sealed class RalvaNoApiException : Exception
{
    public int StatusCode { get; }
    public string Code { get; }
    public string? RequestId { get; }

    public RalvaNoApiException(int statusCode, string code, string message, string? requestId = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        RequestId = requestId;
    }

    /// <summary>
    /// True for status 401 or 403, or, at any status, for a Code of missing_license or
    /// asset_tier_not_entitled or one starting with license_.
    /// </summary>
    public bool IsLicenseProblem =>
        StatusCode is 401 or 403 ||
            Code == "license_invalid" ||
            Code == "missing_license" ||
            Code == "asset_tier_not_entitled" ||
            Code.StartsWith("license_");
}
