/*
 * IOException wrapper that copies the inner exception's message and keeps it as the inner
 * exception.
 */
namespace TEMImage.Shared.ApplicationSettings.Exceptions;

internal sealed class SettingsSaveException(Exception innerException)
    : IOException(innerException.Message, innerException);
