/*
 * Identifies one row of a projection as either a leaf, holding an item key plus an optional
 * qualifier string, or a group, holding a group path. Instances are built through ForLeaf and
 * ForGroup. Equality, hashing and ordering first branch on the group flag, so a leaf never equals
 * a group. Leaves compare by key and then by ordinal qualifier, and groups compare by path alone.
 * In sort order every group precedes every leaf.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace VirtualGrid.Common;

/// <summary>
/// Represents a unique key in the projection, which can be either a leaf item
/// or a group header. This allows us to track expansion state and other properties
/// independently of their position in the projection list.
/// </summary>
public readonly struct ProjectionKey<TKey> : IEquatable<ProjectionKey<TKey>>, IComparable<ProjectionKey<TKey>>
{
    // For leaf keys, we store the original key directly (generic type).
    // For group keys, we store the group path key.
    private readonly bool _isGroup;
    private readonly TKey _leafKey;
    private readonly string? _leafQualifier;
    /// <summary>
    /// Null for leaf keys; the GroupPath property substitutes GroupPathKey.Empty so callers never
    /// see null.
    /// </summary>
    private readonly GroupPathKey? _groupPath;

    private ProjectionKey(bool isGroup, TKey leafKey, string? leafQualifier, GroupPathKey? groupPath)
    {
        _isGroup = isGroup;
        _leafKey = leafKey;
        _leafQualifier = leafQualifier;
        _groupPath = groupPath;
    }

    public bool IsGroup => _isGroup;

    public TKey LeafKey => _leafKey;

    public string? LeafQualifier => _leafQualifier;

    public GroupPathKey GroupPath => _groupPath ?? GroupPathKey.Empty;

    public static ProjectionKey<TKey> ForLeaf(TKey key) => new(false, key, null, null);
    public static ProjectionKey<TKey> ForLeaf(TKey key, string? qualifier) => new(false, key, qualifier, null);
    /// <summary>
    /// Group keys carry a default leaf key and no qualifier; equality and hashing ignore both for
    /// groups.
    /// </summary>
    public static ProjectionKey<TKey> ForGroup(GroupPathKey path) => new(true, default!, null, path);

    public bool TryGetLeafKey(out TKey key)
    {
        if (IsGroup)
        {
            key = default!;
            return false;
        }

        key = LeafKey;
        return true;
    }

    public bool TryGetGroupPath([NotNullWhen(true)] out GroupPathKey? path)
    {
        if (!IsGroup)
        {
            path = null;
            return false;
        }

        path = GroupPath;
        return true;
    }

    /// <summary>
    /// The qualifier is not deconstructed, so two leaves differing only by qualifier yield
    /// identical tuples.
    /// </summary>
    public void Deconstruct(out bool isGroup, out TKey leafKey, out GroupPathKey groupPath)
    {
        isGroup = IsGroup;
        leafKey = LeafKey;
        groupPath = GroupPath;
    }

    private static readonly EqualityComparer<TKey> LeafEquality = EqualityComparer<TKey>.Default;
    private static readonly IComparer<TKey> LeafComparer = Comparer<TKey>.Default;

    public override string ToString()
    {
        if (IsGroup)
        {
            return GroupPath.ToString();
        }

        // A null leaf key without a qualifier gives an empty string; with a qualifier, key 42 and
        // qualifier "a" give "42#a".
        return LeafQualifier is null
            ? LeafKey?.ToString() ?? string.Empty
            : $"{LeafKey}#{LeafQualifier}";
    }

    /// <summary>
    /// Gets a debug-friendly string representation.
    /// </summary>
    public string ToDebugString()
    {
        if (IsGroup)
        {
            return $"Group:{GroupPath}";
        }

        return LeafQualifier is null
            ? $"Leaf:{LeafKey}"
            : $"Leaf:{LeafKey}#{LeafQualifier}";
    }

    public bool Equals(ProjectionKey<TKey> other)
    {
        if (IsGroup != other.IsGroup)
            return false;

        if (!IsGroup)
        {
            // Qualifiers match ordinally and case-sensitively, and a null qualifier equals only
            // another null.
            return LeafEquality.Equals(LeafKey, other.LeafKey) &&
                   string.Equals(LeafQualifier, other.LeafQualifier, StringComparison.Ordinal);
        }
        else
        {
            return GroupPath == other.GroupPath;
        }
    }

    public override bool Equals(object? obj) => obj is ProjectionKey<TKey> other && Equals(other);

    public override int GetHashCode()
    {
        if (!IsGroup)
        {
            // A null qualifier contributes 0, matching the null-equals-null rule in Equals.
            return HashCode.Combine(LeafEquality.GetHashCode(LeafKey), LeafQualifier is null ? 0 : StringComparer.Ordinal.GetHashCode(LeafQualifier));
        }
        else
        {
            // The group hash depends only on the path, consistent with group equality comparing
            // paths alone.
            return GroupPath.GetHashCode() * -1521134295 + 1;
        }
    }

    public int CompareTo(ProjectionKey<TKey> other)
    {
        if (IsGroup && other.IsGroup)
        {
            return GroupPath.CompareTo(other.GroupPath);
        }

        if (!IsGroup && !other.IsGroup)
        {
            int comparison = LeafComparer.Compare(LeafKey, other.LeafKey);
            if (comparison != 0) return comparison;
            // Ordinal comparison sorts a null qualifier before any non-null one, so a bare leaf
            // precedes its qualified variants with the same key.
            return string.Compare(LeafQualifier, other.LeafQualifier, StringComparison.Ordinal);
        }

        // Mixed kinds reach here: a group sorts before a leaf.
        return IsGroup ? -1 : 1;
    }

    public static bool operator ==(ProjectionKey<TKey> left, ProjectionKey<TKey> right) => left.Equals(right);
    public static bool operator !=(ProjectionKey<TKey> left, ProjectionKey<TKey> right) => !left.Equals(right);
}
