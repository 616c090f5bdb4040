namespace TEMImage.Features.DigitalElevationModel.Domain.Exceptions;

/// <summary>Why a DEM file was rejected rather than read.</summary>
public enum DemFileFailure
{
	/// <summary>The file could not be listed or read at all.</summary>
	ReadError,
	/// <summary>Its shape is wrong for its format, or it needs something this build cannot do.</summary>
	InvalidFormat
}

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
