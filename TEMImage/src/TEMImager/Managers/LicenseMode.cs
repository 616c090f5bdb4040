/*
 * Licensing modes; None is zero, so it is the default value of this enum.
 */
namespace TEMImager.Managers;

public enum LicenseMode
{
    None = 0,
    Online,
    Offline
}
