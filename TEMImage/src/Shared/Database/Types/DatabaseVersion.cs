/*
 * Represents a database schema version as a major and a minor number. Major and Minor map to the
 * VersionMajor and VersionMinor columns. The value converts to and from a single integer, major
 * times 1000 plus minor, and parses from a "major.minor" string. Equality and the comparison
 * operators order versions by major number first, then by minor number. As a struct, the default
 * value is 0.0.
 */
using System;

using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Types;

public struct DatabaseVersion : IEquatable<DatabaseVersion>
{
    [Column(Name = "VersionMajor")]
    public int Major { get; set; }
    [Column(Name = "VersionMinor")]
    public int Minor { get; set; }

    public DatabaseVersion(int major, int minor)
    {
        Major = major;
        Minor = minor;
    }
    /// <summary>
    /// Reverses ToUserVersion. For example, 2005 gives Major 2 and Minor 5.
    /// </summary>
    public DatabaseVersion(long userVersion)
    {
        Major = (int)userVersion / 1000;
        Minor = (int)userVersion % 1000;
    }
    public int ToUserVersion()
    {
        // For example, 2.0 gives 2000. A minor of 1000 or more would not come back the same
        // through the long constructor.
        return (Major * 1000) + Minor;
    }
    /// <summary>
    /// "2.0" gives 2 and 0, parsed with the invariant culture. Parts after the second are ignored,
    /// and a string without a dot throws.
    /// </summary>
    public DatabaseVersion(string version)
    {
        var split = version.Split('.');
        Major = int.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture);
        Minor = int.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture);
    }
    public override string ToString()
    {
        return $"{Major}.{Minor}";
    }
    public override bool Equals(object? p)
    {
        // A null object is never equal to a version value.
        if (p == null)
            return false;

        if (p is DatabaseVersion version)
        {
            return Major == version.Major && Minor == version.Minor;
        }

        return false;
    }

    public override int GetHashCode() => HashCode.Combine(Major, Minor);

    public bool Equals(DatabaseVersion p)
    {
        if (this.GetType() != p.GetType())
        {
            // Different type -> not equal
            return false;
        }

        // If execution gets here, then the two objects are of the same type
        return Major == p.Major && Minor == p.Minor;
    }

    public static bool operator ==(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        return dv1.Equals(dv2);
    }

    public static bool operator !=(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        return !dv1.Equals(dv2);
    }

    /// <summary>
    /// The major number decides first, so 1.999 &lt; 2.0 holds.
    /// </summary>
    public static bool operator <(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        if (dv1.Major < dv2.Major)
            return true;
        if (dv1.Major == dv2.Major && dv1.Minor < dv2.Minor)
            return true;
        return false;
    }

    public static bool operator >(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        if (dv1.Major > dv2.Major)
            return true;
        if (dv1.Major == dv2.Major && dv1.Minor > dv2.Minor)
            return true;
        return false;
    }

    /// <summary>
    /// Built from &gt; and ==, so it agrees with Equals on exact matches.
    /// </summary>
    public static bool operator >=(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        if (dv1 > dv2)
            return true;
        if (dv1 == dv2)
            return true;
        return false;
    }

    public static bool operator <=(DatabaseVersion dv1, DatabaseVersion dv2)
    {
        if (dv1 < dv2)
            return true;
        if (dv1 == dv2)
            return true;
        return false;
    }
}
