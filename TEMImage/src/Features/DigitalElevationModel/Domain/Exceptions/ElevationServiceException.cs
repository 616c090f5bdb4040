namespace TEMImage.Features.DigitalElevationModel.Domain.Exceptions;

/// <summary>Thrown when an elevation service cannot be reached or its response cannot be read.</summary>
public sealed class ElevationServiceException : Exception
{
	/// <summary>
	/// Callers switch on this rather than the message; the UI words each case.
	/// </summary>
	public ElevationServiceFailure Failure { get; }

	/// <summary>
	/// innerException carries the network or parsing error when there is one.
	/// </summary>
	public ElevationServiceException(string message, ElevationServiceFailure failure, Exception? innerException = null)
		: base(message, innerException)
	{
		Failure = failure;
	}
}
