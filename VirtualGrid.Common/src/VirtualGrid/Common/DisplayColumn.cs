using System;
using System.Collections.Generic;

namespace VirtualGrid.Common
{
    /// <summary>
    /// Represents a column that can display data, supports sorting and grouping, and can be customised for specific value types and cell/column
    /// presenters.
    /// </summary>
    /// <remarks>Use DisplayColumn as the base type for defining columns in data grids or similar UI components
    /// where columns need to display values, support sorting, and grouping, or require custom presentation logic. The
    /// type parameters allow the column to be tailored to specific row objects and row keys. The column's behavior
    /// and appearance can be extended by providing custom factories or delegates, enabling advanced scenarios such as
    /// custom cell templates, header grouping, or dynamic grid layouts.</remarks>
    /// <typeparam name="T">The type of object representing a row in the grid or list. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key that identifies a row.</typeparam>
    public abstract class DisplayColumn<T, TKey> where T : class
    {
        /// <summary>
        /// Set on the first GetIdentifier call and never recomputed, so even a generated GUID stays
        /// the same for the column's lifetime.
        /// </summary>
        string? _identifier; // Lazy cache for stable grid identifier

        public abstract Type ValueType { get; }

        public int ColumnIndex { get; set; } = -1;

        /// <summary>
        /// Gets or sets a value indicating whether the column can be hidden by the user.
        /// </summary>
        public bool CanBeHidden { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the column is permitted to be shown by the user.
        /// </summary>
        public bool CanBeShown { get; set; } = true;

        /// <summary>
        /// Object initializers run after the constructor, so any of these init values overrides the
        /// member-path defaults set there.
        /// </summary>
        public string ColumnHeader { get; init; }
        public string MemberPath { get; init; }
        public string BindingMember { get; init; }
        public bool AllowGroupBy { get; init; }
        public string ViewModelPropertyName { get; init; }
        public bool AllowSortBy { get; init; }
        public bool Exportable { get; set; }

        /// <summary>
        /// Gets a value indicating whether the column may contribute to more than one group membership within
        /// the same hierarchy level. Defaults to <see langword="false"/>.
        /// </summary>
        public virtual bool SupportsMultipleGroupKeys => false;

        private readonly string _normalizedMemberPath;

        protected DisplayColumn(string memberPath)
        {
            // A null or whitespace member path becomes a fresh 32-digit hex GUID ("N" format).
            // Header, member path and binding member then all share it unless initializers
            // override them.
            _normalizedMemberPath = NormalizeMemberPath(memberPath);

            MemberPath = _normalizedMemberPath;
            ColumnHeader = _normalizedMemberPath;
            BindingMember = _normalizedMemberPath;
        }

        private static string NormalizeMemberPath(string memberPath)
        {
            return string.IsNullOrWhiteSpace(memberPath) ?
                Guid.NewGuid().ToString("N") :
                memberPath;
        }

        public Type CellSettingsType { get; init; }
        public Type ColumnType { get; init; }
        public Type GroupCellColumnType { get; init; }
        public Func<object> CellSettingsFactory { get; init; }
        public Delegate CellWrapperFactory { get; init; }
        public Delegate AutoCellWrapperFactory { get; init; }
        public Delegate ViewModelAccessorDelegate { get; init; }

        public GridLength? ColumnWidth { get; init; }

        public abstract Sentiment GetSentiment(T row);

        public abstract object GetValueObject(T row);

        internal abstract Sentiment GetSentiment(ProjectionNode<T, TKey> projection);

        internal abstract Sentiment GetSentiment(RowPresentation<T, TKey> presentation);

        protected abstract string GetGroupKeyCore(T row);

        internal abstract int Compare(
            ProjectionNode<T, TKey> left,
            ProjectionNode<T, TKey> right,
            long viewportVersion);

        internal abstract object GetProjectedValueObject(
            ProjectionNode<T, TKey> projection,
            long viewportVersion);

        internal abstract IColumnValueCacheEntry CaptureProjectedValue(
            ProjectionNode<T, TKey> projection,
            long generation);

        public abstract TResult Accept<TResult>(
            IDisplayColumnVisitor<T, TKey, TResult> visitor);

        /// <summary>
        /// Gets a stable identifier for this column that doesn't change after hiding/showing.
        /// Uses BindingMember or MemberPath as they are immutable and uniquely identify the column.
        /// </summary>
        /// <returns>A stable string identifier for this column.</returns>
        public string GetIdentifier()
        {
            // Preference order is BindingMember, then MemberPath, then ColumnHeader. Whichever
            // wins first is cached.
            if (_identifier is not null)
            {
                return _identifier;
            }

            // Prefer BindingMember as it's most unique and stable
            if (!string.IsNullOrWhiteSpace(BindingMember))
            {
                return _identifier = BindingMember;
            }

            // Fallback to MemberPath
            if (!string.IsNullOrWhiteSpace(MemberPath))
            {
                return _identifier = MemberPath;
            }

            // Last resort: use ColumnHeader
            if (!string.IsNullOrWhiteSpace(ColumnHeader))
            {
                return _identifier = ColumnHeader;
            }

            // If all else fails (shouldn't happen), generate a temporary GUID
            // This case indicates incomplete column initialization
            return _identifier = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Gets the group key for the specified row. If no group key is defined, returns "Other".
        /// </summary>
        /// <param name="row">The row to get the group key from</param>
        /// <returns>
        /// Empty
        /// or the group key, which could itself be "Other".
        /// </returns>
        public string GetGroupKey(T row)
        {
            return GetGroupKeyCore(row);
        }

        /// <summary>
        /// Gets every complete group key for the specified row. Single-value columns contribute a
        /// single normalized key; multi-value columns contribute each distinct value so that the
        /// same detail row appears under every applicable group at this hierarchy level.
        /// </summary>
        /// <param name="row">The row to evaluate.</param>
        /// <returns>One or more non-empty group keys.</returns>
        public IEnumerable<string> GetGroupKeys(T row)
        {
            // A null row or a null key sequence gives the single key "Other".
            if (row is null)
            {
                yield return "Other";
                yield break;
            }

            IEnumerable<string>? keys = GetGroupKeysCore(row);
            if (keys is null)
            {
                yield return "Other";
                yield break;
            }

            string? first = null;
            HashSet<string>? seen = null;
            foreach (string rawKey in keys)
            {
                string normalized = NormalizeGroupKey(rawKey);
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;

                // The first key is yielded without allocating a set. The set is created only when
                // a second key appears and is seeded with the first, so single-key columns
                // allocate nothing. Duplicates are dropped ordinally: ["A", "", "A", "B"] yields
                // "A", "Other", "B".
                if (first is null)
                {
                    first = normalized;
                    yield return normalized;
                    continue;
                }

                seen ??= new(StringComparer.Ordinal) { first };
                if (seen.Add(normalized))
                    yield return normalized;
            }

            // An empty key sequence yields "Other", so every row always lands in at least one
            // group.
            if (first is null)
                yield return "Other";
        }

        /// <summary>
        /// Returns the group keys for the row. Override in multi-value columns; the default
        /// wraps the single <see cref="GetGroupKeyCore(T)"/> result.
        /// </summary>
        protected virtual IEnumerable<string> GetGroupKeysCore(T row)
        {
            yield return GetGroupKeyCore(row);
        }

        /// <summary>
        /// Null, empty and whitespace keys all map to "Other".
        /// </summary>
        protected static string NormalizeGroupKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key) ? key : "Other";
        }
    }
}
