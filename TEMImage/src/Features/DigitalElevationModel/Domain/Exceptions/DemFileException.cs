namespace TEMImage.Features.DigitalElevationModel.Domain.Exceptions;

/// <summary>Thrown when a DEM file is rejected. <see cref="Failure"/> says why.</summary>
public sealed class DemFileException : Exception
{
	/// <summary>
	/// Lets callers react to the cause without parsing the message.
	/// </summary>
	public DemFileFailure Failure { get; }

	/// <summary>
	/// The inner exception is optional for rejections found by inspection rather than by a failed
	/// call.
	/// </summary>
	public DemFileException(string message, DemFileFailure failure, Exception? innerException = null)
		: base(message, innerException)
	{
		Failure = failure;
	}
}
