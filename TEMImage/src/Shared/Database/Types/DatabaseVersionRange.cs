/*
 * An inclusive range of database versions, where a single version gives a range from that version
 * to itself. The constructor rejects a range whose end comes before its start.
 */
using System;

namespace TEMImage.Shared.Database.Types;

public readonly struct DatabaseVersionRange
{
    public DatabaseVersion Start { get; }
    public DatabaseVersion End { get; }

    public DatabaseVersionRange(DatabaseVersion version) : this(version, version)
    {
    }

    public DatabaseVersionRange(DatabaseVersion start, DatabaseVersion end)
    {
        if (end < start)
            throw new ArgumentException("The range end must not precede its start.", nameof(end));

        Start = start;
        End = end;
    }

    /// <summary>
    /// Both ends are included. For example, 1.0–2.0 contains 1.5 and 2.0 but not 2.1.
    /// </summary>
    public bool Contains(DatabaseVersion version) => version >= Start && version <= End;
}
