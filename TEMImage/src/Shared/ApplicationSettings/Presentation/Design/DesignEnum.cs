/*
 * Internal five-value enum in the settings presentation design namespace.
 */
namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

internal enum DesignEnum
{
    None,
    Some,
    All,
    NotNone,
    NotAll
}
