namespace TEMImage.Shared.Types;

/// <summary>Outcome of a <see cref="Result{TSuccess, TMessage}"/>.</summary>
public enum ResultStatus
{
    Success = 0,
    Warning = 1,
    Failure = 2,
}
