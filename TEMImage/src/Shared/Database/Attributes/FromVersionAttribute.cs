/*
 * Holds a starting DatabaseVersion, built from major and minor numbers or from a string parsed by
 * DatabaseVersion. With no AttributeUsage, it may be placed on any target.
 */
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Attributes
{
    public class FromVersionAttribute : Attribute
    {
        public TEMImage.Shared.Database.Types.DatabaseVersion FromVersion { get; }

        public FromVersionAttribute(int fromVersionMajor, int fromVersionMinor)
        {
            FromVersion = new TEMImage.Shared.Database.Types.DatabaseVersion(fromVersionMajor, fromVersionMinor);
        }

        public FromVersionAttribute(string fromVersion)
        {
            FromVersion = new DatabaseVersion(fromVersion);
        }
    }
}
