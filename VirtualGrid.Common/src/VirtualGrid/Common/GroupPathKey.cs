/*
 * An immutable, ordered path of string segments that identifies a nested group. Parents are views
 * over the same backing array, using an offset and count instead of copying. The hash of the
 * visible segments is computed once, so Equals and dictionary lookups reject most mismatches
 * without comparing strings. ToString joins segments with '|' and FromPath splits on it.
 */
namespace VirtualGrid.Common;

public sealed class GroupPathKey : IEquatable<GroupPathKey>, IComparable<GroupPathKey>
{
    private static readonly string[] EmptySegments = [];
    private readonly string[] _segments;
    private readonly int _offset;
    private readonly int _count;
    /// <summary>
    /// Covers only the visible segments, so a parent view hashes the same as a freshly built key
    /// with the same segments.
    /// </summary>
    private readonly int _hashCode;
    /// <summary>
    /// Joined text is built on first ToString and reused after that.
    /// </summary>
    private string? _cachedPath;

    private GroupPathKey(string[] segments, int offset, int count, int hashCode)
    {
        _segments = segments;
        _offset = offset;
        _count = count;
        _hashCode = hashCode;
    }

    public static GroupPathKey Empty { get; } = new(EmptySegments, 0, 0, 0);

    public bool IsEmpty => _count == 0;

    public int Length => _count;

    public ReadOnlySpan<string> Segments => _segments.AsSpan(_offset, _count);

    public string LastSegment => _count == 0 ? string.Empty : _segments[_offset + _count - 1];

    /// <summary>
    /// The index counts from the start of this view, not from the start of the shared array.
    /// </summary>
    public string this[int index] => _segments[_offset + index];

    public override string ToString()
    {
        if (_count == 0)
        {
            return string.Empty;
        }

        return _cachedPath ??= string.Join('|', _segments, _offset, _count);
    }

    /// <summary>
    /// Hash and length are checked first, then each segment is compared ordinally.
    /// </summary>
    public bool Equals(GroupPathKey? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is null || _hashCode != other._hashCode || _count != other._count)
        {
            return false;
        }

        for (var index = 0; index < _count; index++)
        {
            if (!string.Equals(
                    _segments[_offset + index],
                    other._segments[other._offset + index],
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is GroupPathKey other && Equals(other);

    public override int GetHashCode() => _hashCode;

    /// <summary>
    /// Compares segments ordinally and sorts a shorter prefix first, so "A" &lt; "A|B" &lt; "B";
    /// null sorts before any key.
    /// </summary>
    public int CompareTo(GroupPathKey? other)
    {
        if (ReferenceEquals(this, other))
        {
            return 0;
        }

        if (other is null)
        {
            return 1;
        }

        var sharedCount = Math.Min(_count, other._count);
        for (var index = 0; index < sharedCount; index++)
        {
            var comparison = string.Compare(
                _segments[_offset + index],
                other._segments[other._offset + index],
                StringComparison.Ordinal);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return _count.CompareTo(other._count);
    }

    /// <summary>
    /// A one-segment key has no parent and gives false with Empty. "A|B|C" gives "A|B" over the
    /// same array.
    /// </summary>
    public bool TryGetParent(out GroupPathKey parent)
    {
        if (_count <= 1)
        {
            parent = Empty;
            return false;
        }

        var parentCount = _count - 1;
        parent = new GroupPathKey(_segments, _offset, parentCount, ComputeHashCode(_segments, _offset, parentCount));
        return true;
    }

    /// <summary>
    /// Unlike TryGetParent, this always succeeds: Empty stays Empty and a one-segment key becomes
    /// Empty.
    /// </summary>
    public GroupPathKey TrimLeaf()
    {
        if (_count == 0)
        {
            return this;
        }

        var trimmedCount = _count - 1;
        return trimmedCount == 0
            ? Empty
            : new GroupPathKey(_segments, _offset, trimmedCount, ComputeHashCode(_segments, _offset, trimmedCount));
    }

    /// <summary>
    /// Copies the span so later changes by the caller cannot alter the key; null segments become
    /// empty strings.
    /// </summary>
    public static GroupPathKey FromSegments(ReadOnlySpan<string> segments)
    {
        if (segments.Length == 0)
        {
            return Empty;
        }

        var owned = new string[segments.Length];
        for (var index = 0; index < segments.Length; index++)
        {
            owned[index] = segments[index] ?? string.Empty;
        }

        return new GroupPathKey(owned, 0, owned.Length, ComputeHashCode(owned, 0, owned.Length));
    }

    public static GroupPathKey FromPath(string? path)
    {
        // "A||B" would give three segments with an empty middle, but a null or empty path is the
        // Empty key.
        if (string.IsNullOrEmpty(path))
        {
            return Empty;
        }

        var segments = path.Split('|');
        for (var index = 0; index < segments.Length; index++)
        {
            segments[index] ??= string.Empty;
        }

        return new GroupPathKey(segments, 0, segments.Length, ComputeHashCode(segments, 0, segments.Length));
    }

    /// <summary>
    /// Takes ownership: the array is used without copying and nulls are replaced in place, so the
    /// caller must not change it afterwards.
    /// </summary>
    internal static GroupPathKey FromOwnedSegments(string[] segments)
    {
        if (segments.Length == 0)
        {
            return Empty;
        }

        for (var index = 0; index < segments.Length; index++)
        {
            segments[index] ??= string.Empty;
        }

        return new GroupPathKey(
            segments,
            0,
            segments.Length,
            ComputeHashCode(segments, 0, segments.Length));
    }

    private static int ComputeHashCode(string[] segments, int offset, int count)
    {
        var hashCode = new HashCode();
        for (var index = 0; index < count; index++)
        {
            // Ordinal hashing matches the ordinal comparison in Equals, so equal keys always hash
            // alike.
            hashCode.Add(segments[offset + index], StringComparer.Ordinal);
        }

        return hashCode.ToHashCode();
    }

    public static bool operator ==(GroupPathKey? left, GroupPathKey? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public static bool operator !=(GroupPathKey? left, GroupPathKey? right) => !(left == right);
}
