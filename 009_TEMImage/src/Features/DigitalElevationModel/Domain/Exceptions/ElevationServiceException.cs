namespace TEMImage.Features.DigitalElevationModel.Domain.Exceptions;

/// <summary>Why an online elevation service could not answer. The UI words each case itself, once.</summary>
public enum ElevationServiceFailure
{
	/// <summary>No network, DNS failure or timeout - the service could not be reached at all.</summary>
	Offline,
	/// <summary>The service answered but its response could not be understood.</summary>
	InvalidResponse
}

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
