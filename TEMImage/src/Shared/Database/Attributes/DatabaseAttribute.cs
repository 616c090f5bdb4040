/*
 * Tags a class with a DatabaseVersion, given as major and minor numbers or as a string parsed by
 * DatabaseVersion. Inherited is false, so subclasses don't carry the tag.
 */
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class DatabaseAttribute : Attribute
    {
        public DatabaseVersion Version { get; }

        public DatabaseAttribute(int fromVersionMajor, int fromVersionMinor)
        {
            Version = new DatabaseVersion(fromVersionMajor, fromVersionMinor);
        }

        public DatabaseAttribute(string fromVersion)
        {
            Version = new DatabaseVersion(fromVersion);
        }
    }
}
