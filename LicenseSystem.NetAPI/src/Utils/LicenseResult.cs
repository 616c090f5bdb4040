/*
 * Holds the outcome of a licence server call. Success is decided by the error alone, so Success
 * with a null value still counts as a success.
 */
using LicenseSystem.NetAPI.Responses;

namespace LicenseSystem.NetAPI.Utils;

/// <summary>
/// Either the value a licence server request returned or the error it failed with.
/// </summary>
public sealed class LicenseResult<T>
{
    private readonly T? _result;
    private readonly LicenseErrorResponse? _error;

    private LicenseResult(T? result, LicenseErrorResponse? error)
    {
        _result = result;
        _error = error;
    }

    public bool IsSuccess => _error is null;

    public static LicenseResult<T> Success(T result) => new(result, null);

    public static LicenseResult<T> Failure(LicenseErrorResponse error) => new(default, error);

    /// <summary>
    /// On failure this throws with the stored error's message, so check IsSuccess first; GetError
    /// throws in the opposite case.
    /// </summary>
    public T GetResult()
        => IsSuccess ? _result! : throw new InvalidOperationException(_error!.ErrorMessage);

    public LicenseErrorResponse GetError()
        => _error ?? throw new InvalidOperationException("The request succeeded and has no error.");
}
