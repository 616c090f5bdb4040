/*
 * Holds a DatabaseVersion exposed as ToVersion, built from major and minor numbers or from a
 * string parsed by DatabaseVersion, in the same way as FromVersionAttribute.
 */
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Attributes
{
    public class ToVersionAttribute : Attribute
    {
        public TEMImage.Shared.Database.Types.DatabaseVersion ToVersion { get; }

        public ToVersionAttribute(int fromVersionMajor, int fromVersionMinor)
        {
            ToVersion = new TEMImage.Shared.Database.Types.DatabaseVersion(fromVersionMajor, fromVersionMinor);
        }

        public ToVersionAttribute(string fromVersion)
        {
            ToVersion = new DatabaseVersion(fromVersion);
        }
    }
}
