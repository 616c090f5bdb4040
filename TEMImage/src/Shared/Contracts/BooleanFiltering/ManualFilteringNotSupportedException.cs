/*
 * Exception signalling that manual filtering is not supported, with the three usual constructors:
 * none, a message, or a message and inner exception.
 */
using System;

namespace TEMImage.Shared.Contracts.BooleanFiltering;

public sealed class ManualFilteringNotSupportedException : Exception
{
  public ManualFilteringNotSupportedException() { }

  public ManualFilteringNotSupportedException(string message)
      : base(message) { }

  public ManualFilteringNotSupportedException(string message, Exception innerException)
      : base(message, innerException) { }
}
